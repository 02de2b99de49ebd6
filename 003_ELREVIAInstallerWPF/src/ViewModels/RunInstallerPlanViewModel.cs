using System;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;
/// <summary>
/// Runs one installer plan while the page is active and mirrors the running task, its progress and
/// an outcome text into bindable properties. Most of this state is driven by messages from the
/// messenger.
/// </summary>
public sealed class RunInstallerPlanViewModel(
        IInstallerPlanRunner installerPlanRunner,
        INavigator              navigator,
        IMessenger              messenger,
        ILogger<RunInstallerPlanViewModel> logger) : ViewModelBase(messenger), IActivatable
{
    // ---------- Observable state ---------------------------------------- //

    private ObservableTask _runningTask;
    public  ObservableTask RunningTask
    {
        get => _runningTask;
        private set => SetProperty(ref _runningTask, value);
    }

    private TaskProgress _taskProgress;
    public  TaskProgress  TaskProgress
    {
        get => _taskProgress;
        private set => SetProperty(ref _taskProgress, value);
    }

    private string _info;
    public  string Info
    {
        get => _info;
        private set => SetProperty(ref _info, value);
    }
    // true  -> plan ran successfully
    // false -> cancelled or failed
    // null  -> no result yet
    private bool? _result;
    public bool? Result
    {
        get => _result;
        private set => SetProperty(ref _result, value);
    }

    // ------------------------------------------------------------------- //

    private ELREVIA.Installer.WPF.Messages.InstallerPlanMessage _msg;
    private readonly object _taskLock = new();
    private CancellationTokenSource _cancellationTokenSource = new();

    // ---------- Activation ----------------------------------------------- //

    public Task ActivateAsync(object parameter)
    {
        // Handlers are registered on every activation and removed only by UnregisterAll in
        // Standby, so each activation needs a matching Standby before the next one.
        Messenger.Register<NotificationMessage>(this, HandleNotification);
        Messenger.Register<InstallerPlanMessage> (this, async (_, m) => await HandleInstallerPlanMessage(m));
        Messenger.Register<ObservableTask>       (this, async (_, m) => await HandleTaskStartedMessage (m));
        Messenger.Register<Exception>            (this, HandleException);
        Messenger.Register<InstallationsUpdatedMessage>(this,  (_, _) => navigator.RefreshInstallations());

        // A plan passed as parameter is only stored here and runs when Start is called.
        if (parameter is InstallerPlanMessage msg)
            _msg = msg;

        return Task.CompletedTask;
    }

    //
    // Called when the page is navigated away from.
    //
    // This method unregisters the message handlers registered in ActivateAsync
    // and cancels a running installer plan.
    //
    // Throws:
    //   None
    //
    public void Standby()
    {
        _msg = null;
        Messenger.UnregisterAll(this);

        _cancellationTokenSource?.Cancel();
    }

    public async Task Start()
    {
        if (_msg is not null)
        {
            // The plan runs off the calling thread, and the dialog closes with Result only after
            // the plan and its completion callbacks have finished.
            await Task.Run(() => HandleInstallerPlanMessage(_msg));

            navigator.CloseDialog("run-installer-plan", Result);
        }
    }

    private async Task HandleInstallerPlanMessage(InstallerPlanMessage msg)
    {
        // Each run gets a fresh token source, so a cancel from an earlier Standby does not affect
        // this run.
        _cancellationTokenSource = new();

        try
        {
            var res = await installerPlanRunner.RunAsync(msg.Plan, _cancellationTokenSource.Token);
            Result = res;

            // Both completion callbacks are optional, and the synchronous one runs first.
            msg.OnCompleted?.Invoke(res);
            if (msg.OnCompletedAsync != null)
                await msg.OnCompletedAsync(res);

            // Generiere Info, falls noch keine gesetzt wurde und die Aktion nicht erfolgreich ist.
            if (res == false && Info == null)
                Info = string.Format(Resources.ObservableTask0Failed, msg.Plan.Name);
        }
        catch (Exception ex)
        {
            HandleException(null, ex);
        }
        finally
        {
            RunningTask = null;
            // The token source is cleared in finally, so a Standby after the run has finished
            // finds nothing to cancel.
            _cancellationTokenSource = null;

            // OnHandled runs after success, failure and exception alike.
            msg.OnHandled?.Invoke();
        }
    }

    private void HandleNotification(object sender, NotificationMessage msg) => logger.LogInformation(msg.Notification);

    private async Task HandleTaskStartedMessage(ObservableTask observable)
    {
        // Disposing the subscription when this method ends stops progress and failure callbacks
        // for the task once it has been handled here.
        using var progressSubscription = observable.Progress.Subscribe(
            HandleTaskProgressMessage,
            ex => HandleTaskFailedMessage(observable, ex));

        // RunningTask is written under _taskLock both here and in the finally block below.
        lock (_taskLock)
            RunningTask = observable;

        try
        {
            // Clears the text from a previous task so that only this task's outcome is shown.
            Info = null;

            var success = await observable.Task;

            // Cancellation is checked before the success flag, so a task that returns normally
            // after its token was cancelled is reported as cancelled.
            if (observable.CancellationToken.IsCancellationRequested)
            {
                Info = string.Format(Resources.ObservableTask0Cancelled, observable.Name);
                logger.LogInformation(Info);
            }
            else if (!success)
            {
                // The failure may already have been reported through the progress stream, which
                // sets Result, so this check avoids a second report.
                if (!Result.HasValue) // Never write a new HandleTaskFailedMessage if Result is already true or false
                    HandleTaskFailedMessage(observable, observable.Task.Exception);
            }
            else
            {
                Info = string.Format(Resources.ObservableTask0Completed, observable.Name);
                logger.LogInformation(Info);
            }

        }
        catch (Exception ex)
        {
            // Cancellation that surfaces as an exception is logged as information, not as an
            // error.
            if (ex is TaskCanceledException || ex is OperationCanceledException)
            {
                Info = string.Format(Resources.ObservableTask0Cancelled, observable.Name);
                logger.LogInformation(Info);
            }
            else
            {
                HandleTaskFailedMessage(observable, ex);
            }
        }
        finally
        {
            // Progress is cleared whatever the outcome, so the view does not keep showing the last
            // step.
            TaskProgress = null;
            lock (_taskLock)
                RunningTask = null;
        }
    }

    //
    // Handles the progress message of an observable task.
    //
    // Parameters:
    //   msg:
    //     The progress message.
    //
    // Throws:
    //   None
    //
    // Remarks:
    //   - This method is called when a progress message is received for an observable task.
    //
    private void HandleTaskProgressMessage(TaskProgress msg)
    {
        TaskProgress = msg;
    }

    //
    // Handles the failure message of an observable task.
    //
    // Parameters:
    //   observable:
    //     The observable task that failed.
    //
    //   ex:
    //     The exception associated with the failure.
    //
    // Throws:
    //   None
    //
    // Remarks:
    //   - This method is called when a failure message is received for an observable task.
    //
    private void HandleTaskFailedMessage(ObservableTask observable, Exception ex)
    {
        // Any reported failure forces the overall Result to false.
        Result = false;

        var msg = string.Format(Resources.ObservableTask0Failed, observable.Name);
        // When a description is present, the longer format replaces the short one. A description
        // that is only whitespace counts as none.
        if (!string.IsNullOrWhiteSpace(observable.Description))
            msg = string.Format(Resources.ObservableTask0Failed1, observable.Name, observable.Description);
        if (ex is not null)
        {
            // With an exception, its message is appended on a new line and the failure is logged
            // as an error; without one, only a warning is logged.
            msg += Environment.NewLine + string.Format(Resources.ObservableTaskException0, ex.Message);
            Info = msg;
            logger.LogError(ex, msg);
        }
        else
        {
            Info = msg;
            logger.LogWarning(msg);
        }
    }

    //
    // Handles the exception message.
    //
    // Parameters:
    //   ex:
    //     The exception message to handle.
    //
    // Throws:
    //   None
    //
    // Remarks:
    //   This method logs the exception as an error and shows the failure in the info text.
    //
    private void HandleException(object sender, Exception ex)
    {
        Result = false;

        logger.LogError(ex, "Unexpected Error");
        // The plan name is null when no plan message is stored, and string.Format then inserts
        // nothing in its place.
        Info = string.Format(Resources.ObservableTask0Failed, _msg?.Plan?.Name) + Environment.NewLine + ex.Message;
    }
}
