/*
 * Runs the installer's main window by reacting to messenger messages. Installer plans are
 * confirmed in a dialog and then run. Notifications are logged, queued to the snackbar and kept in
 * a notification log. Each started ObservableTask becomes RunningTask while its progress feeds
 * TaskProgress. A self-update request waits until no task is running, then its factory is called
 * and the task it makes is sent as a new task message. _taskLock guards RunningTask and the
 * pending update factory, so the idle check and the start of the update happen as one step;
 * OnViewClosing saves the notification log.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;

using CommunityToolkit.Mvvm.Messaging;

using MaterialDesignThemes.Wpf;

using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class MainViewModel : ViewModelBase
{
    private readonly ILogger _logger;
    private readonly IDialogService _dialogService;
    private readonly IInstallerPlanRunner _installerPlanRunner;
    private readonly INotificationLogService _notificationLogService;
    private readonly ISettingsProvider _settingsProvider;

    private ObservableTask _runningTask;
    private TaskProgress _taskProgress;
    /// <summary>
    /// Holds the pending self-update factory. HandleSelfUpdateMessage sets it and ProcessSelfUpdate
    /// clears it once used, so each stored factory produces at most one update task.
    /// </summary>
    private Func<ObservableTask> _updateTaskFactory;


    /// <summary>
    /// May be null, in which case HandleNotification skips the snackbar but still logs and records
    /// the notification.
    /// </summary>
    public ISnackbarMessageQueue MessageQueue { get; set; }

    public ObservableTask RunningTask
    {
        get => _runningTask;
        private set => SetProperty(ref _runningTask, value);
    }

    public TaskProgress TaskProgress
    {
        get => _taskProgress;
        private set => SetProperty(ref _taskProgress, value);
    }

    /// <summary>
    /// Guards RunningTask and _updateTaskFactory together. A C# lock is reentrant on the same
    /// thread, which matters when ProcessSelfUpdate sends a task while already holding it.
    /// </summary>
    private readonly object _taskLock = new();

    public MainViewModel(ILogger<MainViewModel> logger, IDialogService dialogService,
        IInstallerPlanRunner installerPlanRunner, IMessenger messenger, INotificationLogService notificationLogService,
        ISettingsProvider settingsProvider) : base(messenger)
    {
        _logger = logger;
        _dialogService = dialogService;
        _installerPlanRunner = installerPlanRunner;
        _notificationLogService = notificationLogService;
        _settingsProvider = settingsProvider;

        Messenger.Register<NotificationMessage>(this, HandleNotification);
        // These async lambdas become async void handlers: Send returns at their first await and
        // cannot observe their exceptions, so each handler catches everything itself.
        Messenger.Register<ObservableTask>(this, async (_, msg) => await HandleTaskStartedMessage(msg));
        Messenger.Register<SelfUpdateMessage>(this, HandleSelfUpdateMessage);
        Messenger.Register<InstallerPlanMessage>(this, async (_, msg) => await HandleInstallerPlanMessage(msg));
        _logger.LogInformation("Initialized");
    }

    /// <summary>
    /// A declined plan runs nothing, yet OnHandled still fires in the finally block, so it is
    /// called once whether the plan was declined, completed or failed.
    /// </summary>
    private async Task HandleInstallerPlanMessage(InstallerPlanMessage msg)
    {
        try
        {
            var accepted = await _dialogService.ConfirmInstallerPlanAsync(msg.Plan, msg.InfoHeader, msg.WarningHeader,
                msg.WarningText, msg.WarningConfirmationText, msg.AdditionalInformationText);
            if (accepted)
            {
                var result = await _installerPlanRunner.RunAsync(msg.Plan);
                // Both callbacks get the same result, and the synchronous one runs first; the
                // settings cache is invalidated only after both have returned.
                msg.OnCompleted?.Invoke(result);
                if (msg.OnCompletedAsync != null)
                {
                    await msg.OnCompletedAsync(result);
                }

                if (msg.ContainsSettingChanges())
                {
                    _settingsProvider.InvalidateCache();
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the confirmation dialog, the run or either callback ends here and
            // is shown as a warning dialog instead of leaving the handler.
            _logger.LogError(ex, "Installer plan failed");
            _dialogService.ShowMessage(ex.Message, Resources.TaskFailed, false, false, MessageBoxImage.Warning);
        }
        finally
        {
            msg.OnHandled?.Invoke();
        }
    }

    private void HandleNotification(object sender, NotificationMessage msg)
    {
        _logger.LogInformation(msg.Notification);
        MessageQueue?.Enqueue(msg.Notification);
        _notificationLogService.Add(msg.Notification);
    }

    private async Task HandleTaskStartedMessage(ObservableTask observable)
    {
        // The subscription is made before RunningTask is set, so progress is forwarded from the
        // start, and errors on the progress stream are reported as failures too. The using
        // disposes the subscription when the method returns, after the finally block.
        using var observer =
            observable.Progress.Subscribe(HandleTaskProgressMessage, ex => HandleTaskFailedMessage(observable, ex));

        lock (_taskLock)
        {
            RunningTask = observable;
        }

        try
        {
            // Awaiting rethrows a faulted task's exception into the catches below; cancellation
            // exceptions go to the filtered catch, not to the failure dialog.
            await observable.Task;

            // A task that finishes normally after cancellation was requested is still reported as
            // cancelled, not as completed.
            if (observable.CancellationToken.IsCancellationRequested)
            {
                Messenger.Send(new NotificationMessage(string.Format(Resources.ObservableTask0Cancelled, observable.Name)));
            }
            else if (observable.Task is { Result: false })
            {
                // Result false means the task ran to completion, so Task.Exception is null here.
                // HandleTaskFailedMessage therefore takes its warning-and-notification branch
                // rather than showing a dialog.
                HandleTaskFailedMessage(observable, observable.Task.Exception);
            }
            else
            {
                // SilentCompletion suppresses only the completion notification; cancellations and
                // failures are still reported.
                if (!observable.SilentCompletion)
                {
                    Messenger.Send(new NotificationMessage(string.Format(Resources.ObservableTask0Completed,
                        observable.Name)));
                }
            }
        }
        catch (Exception e) when (e is TaskCanceledException or OperationCanceledException)
        {
            // Operation has been cancelled. Do not log as error but as warning...
            Messenger.Send(new NotificationMessage(string.Format(Resources.ObservableTask0Cancelled, observable.Name)));
        }
        catch (Exception ex)
        {
            HandleTaskFailedMessage(observable, ex);
        }
        finally
        {
            // Progress and RunningTask are cleared before ProcessSelfUpdate, so a self-update
            // waiting on this task can start as soon as it ends.
            TaskProgress = null;
            lock (_taskLock)
            {
                RunningTask = null;
            }

            ProcessSelfUpdate();
        }
    }

    /// <summary>
    /// Stores the newest factory, replacing any that has not started, and tries to start it at
    /// once. If a task is running, the finally block of HandleTaskStartedMessage retries later.
    /// </summary>
    private void HandleSelfUpdateMessage(object sender, SelfUpdateMessage msg)
    {
        lock (_taskLock)
        {
            _updateTaskFactory = msg.UpdateTaskFactory;
        }

        ProcessSelfUpdate();
    }

    private void ProcessSelfUpdate()
    {
        lock (_taskLock)
        {
            // Example: an update message arrives during an install, RunningTask is non-null and
            // nothing happens. When the install ends, RunningTask becomes null and this branch
            // creates and sends the update task.
            if (_updateTaskFactory != null && RunningTask == null)
            {
                var updateTask = _updateTaskFactory();
                // Cleared before Send, so when the update task itself ends and calls
                // ProcessSelfUpdate again, the same update is not started a second time.
                _updateTaskFactory = null;
                Messenger.Send(updateTask);
            }
        }
    }

    private void HandleTaskProgressMessage(TaskProgress msg)
    {
        TaskProgress = msg;
    }

    /// <summary>
    /// Builds the failure text, using the variant with the description when Description is
    /// non-blank, and appends the exception message if there is one. Cancellation exceptions are
    /// logged as errors but not shown. Other exceptions get a warning dialog. With no exception, a
    /// warning is logged and the text goes out as a notification.
    /// </summary>
    private void HandleTaskFailedMessage(ObservableTask observable, Exception ex)
    {
        var message = string.Format(Resources.ObservableTask0Failed, observable.Name);
        if (!string.IsNullOrWhiteSpace(observable.Description))
        {
            message = string.Format(Resources.ObservableTask0Failed1, observable.Name, observable.Description);
        }

        if (ex != null)
        {
            message += Environment.NewLine + string.Format(Resources.ObservableTaskException0, ex.Message);

            _logger.LogError(ex, message);

            if (ex is TaskCanceledException or OperationCanceledException)
            {
                return;
            }

            _dialogService.ShowMessage(message, Resources.TaskFailed, false, false, MessageBoxImage.Warning);
        }
        else
        {
            _logger.LogWarning(message);
            Messenger.Send(new NotificationMessage(message));
        }
    }

    public void OnViewClosing()
    {
        _notificationLogService.Save();
    }
}
