/*
 * Hosts a multi-page wizard whose pages are controls with IWizardPage data contexts. ActivateAsync
 * copies the page list, token source, title and abort callback from a WizardInitializeParameter
 * and shows page 0. Next and Back run Navigate on a pool thread, and every call into a page's view
 * model is marshalled onto that control's Dispatcher. Pages steer the host back through the
 * IWizardHost methods (button state, page list, Abort, Close). Cancel, Abort and OnClose share one
 * token source and the abort callback, with OkButtonText acting as the marker of a finished
 * wizard. Separately, WizardTask messages are tracked as RunningTask and their progress and
 * failures are surfaced.
 */
using System.Windows;
using System.Windows.Input;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels.Wizard;

/// <summary>
/// Settings handed to ActivateAsync; Controls must be set by the caller, and the token source,
/// fresh by default, is the one whose token every page's Execute receives.
/// </summary>
public class WizardInitializeParameter
{
    public List<IControlWrapper> Controls { get; set; } = null!;
    public object? ActivateParameter { get; set; }
    public CancellationTokenSource CancellationTokenSource { get; set; } = new CancellationTokenSource();
    public string? Title { get; set; }
    public Action<object?>? AbortOrCancelAction { get; set; }
}

public class WizardHostViewModel : ViewModelBase, IActivatable, IWizardHost
{
    /// <summary>
    /// A copy of the caller's list made in ActivateAsync, so AddPage and RemovePage change only the
    /// host's pages; it is null until ActivateAsync has run.
    /// </summary>
    private List<IControlWrapper> _contents = null!;
    private object? _activateParameter;
    private IControlWrapper? _currentContent;
    private string _title = null!;
    private CancellationTokenSource? _wizardPagesCancellationTokenSource;
    private string _okButtonText = Resources.Next;
    private bool _nextEnabled;
    private bool _canCancel = true;
    private bool _isBackButtonVisible;
    private Window? _wizardWindow;
    private Action<object?>? _abortCancelAction;
    /// <summary>
    /// Guards the writes of RunningTask made from HandleTaskStartedMessage.
    /// </summary>
    private readonly object _taskLock = new();
    private WizardTask? _runningTask;
    private TaskProgress? _taskProgress;
    private readonly ILogger _logger;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Position of CurrentContent within _contents, changed by SetPage, Navigate, NavigateForward
    /// and Abort.
    /// </summary>
    private int _currentIndex;

    public IControlWrapper? CurrentContent
    {
        get => _currentContent;
        private set => SetProperty(ref _currentContent, value);
    }

    public string? OkButtonText
    {
        get => _okButtonText;
        private set => SetProperty(ref _okButtonText, value);
    }
    
    public ICommand NextCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BackCommand { get; }

    public string Title
    {
        get => _title;
        private set => SetProperty(ref _title, value);
    }

    public bool NextEnabled
    {
        get => _nextEnabled;
        set => SetProperty(ref _nextEnabled, value);
    }

    public bool CanCancel
    {
        get => _canCancel;
        private set => SetProperty(ref _canCancel, value);
    }

    public bool IsBackButtonVisible
    {
        get => _isBackButtonVisible;
        set => SetProperty(ref _isBackButtonVisible, value);
    }

    public WizardTask? RunningTask
    {
        get => _runningTask;
        private set => SetProperty(ref _runningTask, value);
    }

    public TaskProgress? TaskProgress
    {
        get => _taskProgress;
        private set => SetProperty(ref _taskProgress, value);
    }

    public WizardHostViewModel(ILogger<WizardHostViewModel> logger, IDialogService dialogService, IMessenger messenger) : base(messenger)
    {
        // Task.Run starts Navigate off the calling thread; the direction comes from the command
        // parameter, so Next and Back differ only in what the view passes.
        NextCommand = new AsyncCommand<NavigationDirection>(n => Task.Run(() => Navigate(n)));
        CancelCommand = new AsyncCommand(Cancel);
        BackCommand = new AsyncCommand<NavigationDirection>(n => Task.Run(() => Navigate(n)));
        _logger = logger;
        _dialogService = dialogService;
        // Every WizardTask sent on the messenger becomes the running task; the handler is not
        // awaited by the messenger.
        Messenger.Register<WizardTask>(this, async (_, msg) => await HandleTaskStartedMessage(msg));
    }

    /// <summary>
    /// Order matters: the token is cancelled first so page work in progress sees it, then the page
    /// is put on standby on its UI thread, then the abort callback runs and the window closes.
    /// </summary>
    private async Task Cancel()
    {
        if (_wizardPagesCancellationTokenSource != null)
        {
            await _wizardPagesCancellationTokenSource.CancelAsync();
        }

        if (CurrentContent?.Control != null)
        {
            // InvokeAsync with an async lambda yields an operation wrapping a Task; the first
            // await gets that Task and the second waits for Standby to finish.
            await await CurrentContent.Control.Dispatcher.InvokeAsync(async () =>
            {
                if (CurrentContent.Control.DataContext is IWizardPage wizardPage)
                {
                    await wizardPage.Standby();
                }
            });
        }

        _abortCancelAction?.Invoke(_activateParameter);
        _wizardWindow?.Close();
    }

    /// <summary>
    /// An empty page list leaves everything unchanged; otherwise Next and Cancel are re-enabled on
    /// each page change. Example: with three pages, index 2 shows Finish and a visible Back button.
    /// </summary>
    private async Task SetPage(int index)
    {
        if (_contents.Count == 0)
        {
            return;
        }
        _currentIndex = index;
        CurrentContent = _contents[index];
        if (index == _contents.Count - 1)
        {
            OkButtonText = Resources.Finish;
        }

        IsBackButtonVisible = index > 0;
        NextEnabled = true;
        CanCancel = true;
        if (CurrentContent?.Control != null)
        {
            // Only the dispatcher operation is awaited, which completes once the lambda hands back
            // its task, so SetPage can return while Execute is still running.
            await CurrentContent.Control.Dispatcher.InvokeAsync(async () =>
            {
                if (CurrentContent.Control.DataContext is IWizardPage wizardPage)
                {
                    await wizardPage.Execute(_activateParameter, _wizardPagesCancellationTokenSource!.Token, this);
                }
            });
        }
    }
    
    public async Task Navigate(NavigationDirection direction)
    {
        switch (direction)
        {
            case NavigationDirection.Forward:
                await NavigateForward();
                break;
            case NavigationDirection.Backward:
                // The index is decremented before use: from index 2 the page at index 1 is shown
                // and executed again.
                await SetPage(--_currentIndex);
                break;
                default:
                throw new ArgumentOutOfRangeException(nameof(direction), direction, null);
        }
    }

    public void EnableNext()
    {
        NextEnabled = true;
    }

    public void DisableNext()
    {
        NextEnabled = false;
    }

    /// <summary>
    /// Lasts only until the next SetPage, which sets CanCancel back to true.
    /// </summary>
    public void DisableCancel()
    {
        CanCancel = false;
    }

    public void DisableBack()
    {
        IsBackButtonVisible = false;
    }

    public async Task Abort()
    {
        if (CurrentContent?.Control != null)
        {
            await await CurrentContent.Control.Dispatcher.InvokeAsync(async () =>
            {
                if (CurrentContent.Control.DataContext is IWizardPage wizardPage)
                {
                    await wizardPage.Standby();
                }
            });
        }

        // OnClose invokes the abort callback only while the button text is not Finish, so setting
        // it here keeps a later window close from running the callback a second time.
        OkButtonText = Resources.Finish;
        // Index from end: with three pages this is _contents[2]. _currentIndex is moved to it as
        // well.
        _currentIndex = _contents.Count - 1;
        CurrentContent = _contents[^1];
        // The last page is shown even when the current page is earlier, and it runs with cancel
        // disabled.
        CanCancel = false;
        await ExecuteCurrentControl();
        _abortCancelAction?.Invoke(_activateParameter);
    }

    public void SetButtonText(string text)
    {
        OkButtonText = text;
    }

    /// <summary>
    /// Pages are compared by control runtime type, so a second page of an already present type is
    /// ignored; an added page goes to the end and becomes the Finish page.
    /// </summary>
    public void AddPage(IControlWrapper control)
    {
        if (_contents.All(c => c.Control.GetType() != control.Control.GetType()))
        {
            _contents.Add(control);
        }
    }

    /// <summary>
    /// _currentIndex is left as is, so indexes after the removed page shift by one.
    /// </summary>
    public void RemovePage(IControlWrapper control)
    {
        _contents.Remove(control);
    }

    /// <summary>
    /// Needs OnLoaded to have stored the window first.
    /// </summary>
    public void Close()
    {
        _wizardWindow!.Close();
    }

    /// <summary>
    /// Any other parameter type is ignored, leaving the host without pages.
    /// </summary>
    public async Task ActivateAsync(object? parameter)
    {
        if (parameter is WizardInitializeParameter settings)
        {
            _activateParameter = settings.ActivateParameter;
            _contents = settings.Controls.ToList();
            _wizardPagesCancellationTokenSource = settings.CancellationTokenSource;
            Title = settings.Title!;
            _abortCancelAction = settings.AbortOrCancelAction;
            await SetPage(0);
        }
    }

    public void Standby()
    {
        // no-op
    }

    public void OnLoaded(Window window)
    {
        _wizardWindow = window;
    }

    /// <summary>
    /// The token is cancelled on every close; the callback runs unless the button reads Finish, as
    /// on the last page, after Abort or after SetButtonText with that text.
    /// </summary>
    public void OnClose()
    {
        _wizardPagesCancellationTokenSource?.Cancel();
        if (OkButtonText != Resources.Finish)
        {
            _abortCancelAction?.Invoke(_activateParameter);
        }
    }

    /// <summary>
    /// Unlike SetPage, both awaits wait until the page's Execute has completed; Abort relies on
    /// this before invoking the callback.
    /// </summary>
    private async Task ExecuteCurrentControl()
    {
        if (CurrentContent?.Control != null)
        {
            await await CurrentContent.Control.Dispatcher.InvokeAsync(async () =>
            {
                if (CurrentContent.Control.DataContext is IWizardPage wizardPage)
                {
                    await wizardPage.Execute(_activateParameter, _wizardPagesCancellationTokenSource!.Token, this);
                }
            });
        }
    }

    /// <summary>
    /// Validation, closing and moving to the next page all run inside one dispatcher call; a failed
    /// validation leaves the page, index and buttons unchanged, and a valid last page closes the
    /// window.
    /// </summary>
    private async Task NavigateForward()
    {
        if (CurrentContent?.Control != null)
        {
            await await CurrentContent.Control.Dispatcher.InvokeAsync(async () =>
            {
                if (CurrentContent.Control.DataContext is IWizardPage wizardPage)
                {
                    var valid = await wizardPage.ValidateAsync();
                    if (valid)
                    {
                        if (_currentIndex == _contents.Count - 1)
                        {
                            _wizardWindow?.Close();
                        }
                        else
                        {
                            await SetPage(++_currentIndex);
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// The progress subscription lives for the task's duration and is disposed by the using block
    /// once the task ends or fails.
    /// </summary>
    private async Task HandleTaskStartedMessage(WizardTask observableTask)
    {
        using (observableTask.Progress.Subscribe(HandleTaskProgressMessage, ex => HandleTaskFailedMessage(observableTask, ex)))
        {
            lock (_taskLock)
            {
                RunningTask = observableTask;
            }

            try
            {
                await observableTask.Task;
            }
            catch (Exception e)
            {
                HandleTaskFailedMessage(observableTask, e);
            }
            finally
            {
                // Cleared in finally so the view drops the progress and running task on success,
                // failure or cancellation alike.
                TaskProgress = null;

                lock (_taskLock)
                {
                    RunningTask = null;
                }
            }
        }
    }

    private void HandleTaskProgressMessage(TaskProgress msg)
    {
        TaskProgress = msg;
    }

    /// <summary>
    /// The description variant replaces the plain message. An exception is logged as an error and
    /// appended to the text; without one, a warning is logged and a NotificationMessage is sent
    /// instead of a dialog.
    /// </summary>
    private void HandleTaskFailedMessage(WizardTask observable, Exception? ex)
    {
        var msg = string.Format(Resources.ObservableTask0Failed, observable.Name);
        if (!string.IsNullOrWhiteSpace(observable.Description))
        {
            msg = string.Format(Resources.ObservableTask0Failed1, observable.Name, observable.Description);
        }

        if (ex != null)
        {
            msg += Environment.NewLine + string.Format(Resources.ObservableTaskException0, ex.Message);
            _logger.LogError(ex, msg);

            // Show a dialog only when the task was failed. A cancelled task is non-blocking for further operations.
            if (ex is not TaskCanceledException and not OperationCanceledException)
            {
                _dialogService.ShowMessage(msg, Resources.TaskFailed, false, false, MessageBoxImage.Warning);
            }
        }
        else
        {
            _logger.LogWarning(msg);
            Messenger.Send<NotificationMessage>(new NotificationMessage(msg));
        }
    }
}
