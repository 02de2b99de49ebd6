#nullable enable
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Repository;
using Microsoft.Extensions.Logging;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// <see cref="Task"/> wrapper with extended functionality.
/// </summary>
public class BaseTask : ViewModelBase, IRepositoryProgress, IBaseTask
{
    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// ReplaySubject buffers every notification, so a subscriber attached late still sees all
    /// earlier progress and the final completion or error.
    /// </summary>
    private readonly ReplaySubject<TaskProgress> _progressSubject = new();

    private string? _description;
    private Task<bool>? _task;
    private bool _canCancel = true;
    private ProgressStage _stage;

    /// <summary>
    /// The name of the task.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// The localized description.
    /// </summary>
    public string? Description
    {
        get
        {
            // The stage prefix is added on read only, so changing Stage never alters the stored
            // description text.
            if (Stage != ProgressStage.None)
            {
                return StageToPrefix(Stage) + _description;
            }
            return _description;
        }
        set => SetProperty(ref _description, value);
    }

    /// <summary>
    /// The <see cref="Task"/>.
    /// </summary>
    public Task<bool>? Task
    {
        get => _task;
        set => SetProperty(ref _task, value);
    }

    /// <summary>
    /// The flag describing if task can be cancelled.
    /// </summary>
    public bool CanCancel
    {
        get => _canCancel;
        set => SetProperty(ref _canCancel, value);
    }

    /// <summary>
    /// Muffles any status messages when the task was completed successfully.
    /// Any messages for progress and success will not appear.
    /// </summary>
    public bool SilentCompletion { get; init; }

    public CancellationToken CancellationToken => _cancellationTokenSource.Token;

    /// <summary>
    /// Notifications about task progress.
    /// </summary>
    public IObservable<TaskProgress> Progress => _progressSubject;

    /// <summary>
    /// The current progress stage.
    /// </summary>
    public ProgressStage Stage
    {
        get => _stage;
        set
        {
            SetProperty(ref _stage, value);
            // Description is computed from Stage, so bindings on it must be told to refresh
            // whenever the stage changes.
            OnPropertyChanged(nameof(Description));
        }
    }

    protected BaseTask(string? name, Task<bool>? task = null, string? description = null)
    {
        Name = name;
        Task = task;
        Description = description;
    }

    public void Report(RepositoryProgressInfo value)
    {
        // Repository progress is forwarded as ordinary task progress, with the unit enum turned
        // into text for TaskProgress formatting.
        OnProgress(value.Received, value.Total, value.Unit.ToString());
    }

    public void Report(ProgressStage value)
    {
        Stage = value;
    }

    /// <summary>
    /// Attempts to cancel the task.
    /// </summary>
    public void Cancel()
    {
        // Cancellation is skipped when CanCancel is false, and repeated requests are ignored after
        // the first.
        if (CanCancel && !_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Reports progress.
    /// </summary>
    /// <param name="value">Progress report.</param>
    /// <param name="maxValue">Progress max value, if any.</param>
    /// <param name="unit">Progress unit.</param>
    /// <param name="currentItem">Current item of progress.</param>
    public void OnProgress(long value, long? maxValue = null, string? unit = null,
        string? currentItem = null)
    {
        _progressSubject.OnNext(new TaskProgress(value, maxValue, unit, currentItem));
    }

    /// <summary>
    /// Completion notification. Used as task progress.
    /// </summary>
    public void OnCompleted()
    {
        // After completion or error the subject accepts no more notifications, so later OnProgress
        // calls are not delivered.
        _progressSubject.OnCompleted();
    }

    /// <summary>
    /// Error notification. Used as task progress.
    /// </summary>
    /// <param name="error">An exception.</param>
    public void OnError(Exception error)
    {
        _progressSubject.OnError(error);
    }

    /// <summary>
    /// Task to execute after the task completes (regardless of its result).
    /// </summary>
    /// <param name="finalAction">A function to run.</param>
    /// <returns>The same task with appended function.</returns>        
    public BaseTask Finally(Action<Task<bool>> finalAction)
    {
        if (finalAction == null)
        {
            throw new ArgumentNullException(nameof(finalAction));
        }
        if (Task == null)
        {
            throw new InvalidOperationException($"{nameof(Task)} must not be null.");
        }
        // The continuation replaces Task, so awaiting Task afterwards also waits for finalAction;
        // reading t.Result rethrows a fault or cancellation of the earlier task.
        Task = Task.ContinueWith(t =>
        {
            finalAction(t);
            return t.Result;
        });
        return this;
    }

    /// <summary>
    /// Task to execute when this task completes and has <see cref="TaskStatus.RanToCompletion" />  status.
    /// </summary>
    /// <param name="completedAction">A function to run.</param>
    /// <returns>The same task with appended function.</returns>        
    public BaseTask WhenCompleted(Action<Task<bool>> completedAction)
    {
        if (completedAction == null)
        {
            throw new ArgumentNullException(nameof(completedAction));
        }
        if (Task == null)
        {
            throw new InvalidOperationException($"{nameof(Task)} must not be null.");
        }
        // Passing CancellationToken means cancelling this task also cancels the continuation, so
        // completedAction is not run after Cancel.
        Task = Task.ContinueWith(t =>
        {
            if (t.Status == TaskStatus.RanToCompletion)
            {
                completedAction(t);
            }
            return t.Result;
        }, CancellationToken);
        return this;
    }

    private static string? StageToPrefix(ProgressStage stage)
    {
        switch (stage)
        {
            case ProgressStage.Download:
                return Resources.DownloadingPrefix;
            case ProgressStage.Extraction:
                return Resources.ExtractingPrefix;
            case ProgressStage.Copy:
                return Resources.CopyingPrefix;
            default:
                // None and any stage not listed get no prefix, and the description is shown
                // unchanged.
                return null;
        }
    }
}
