using System;
using System.Threading.Tasks;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// A long-running task that can be watched through a progress stream and chained with completion
/// callbacks.
/// </summary>
public interface IObservableTask
{
    string Name { get; }
        
    string Description { get; set; }

    Task<bool> Task { get; set; }
        
    bool CanCancel { get; set; }

    bool SilentCompletion { get; init; }

    IObservable<TaskProgress> Progress { get; }

    void Cancel();
    
    /// <summary>
    /// Report on progress update.
    /// </summary>
    /// <param name="value">Progress made.</param>
    /// <param name="maxValue">What 100% progress corresponds to.</param>
    /// <param name="unit">The unit in which progress is measured. Will usually already be known to the view model .</param>
    /// <param name="currentItem">What is being worked on. Used for monitor tasks with unknown completion status.</param>
    void OnProgress(long value, long? maxValue = null, string? unit = null, string? currentItem = null);
    
    /// <summary>
    /// Marks normal completion of the progress stream.
    /// </summary>
    void OnCompleted();
    
    /// <summary>
    /// Ends the progress stream with the given error.
    /// </summary>
    void OnError(Exception error);

    /// <summary>
    /// When the task completes, might still cancel.
    /// </summary>
    ObservableTask Finally(Action<Task<bool>> finalAction);

    /// <summary>
    /// When the task completes successfully.
    /// </summary>
    ObservableTask WhenCompleted(Action<Task<bool>> completedAction);
}
