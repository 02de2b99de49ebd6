using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace ELREVIA.Installer.WPF;

/// <summary>A background task that progress can be reported for.</summary>
public interface IBaseTask
{
	/// <summary>Gets the task's name.</summary>
	public string Name { get; }

	/// <summary>Gets or sets the progress description.</summary>
	public string Description { get; set; }

	/// <summary>Gets or sets the underlying <see cref="System.Threading.Tasks.Task"/>.</summary>
	public Task<bool> Task { get; set; }

	/// <summary>Gets or sets whether the task can be cancelled.</summary>
	public bool CanCancel { get; set; }

	/// <summary>Gets whether a notification shall be sent when the task completes successfully.</summary>
	public bool SilentCompletion { get; init; }

	/// <summary>Gets an observable for task progress information.</summary>
	public IObservable<TaskProgress> Progress { get; }

	/// <summary>Cancels the task.</summary>
	public void Cancel();

	/// <summary>Report progress for this task.</summary>
	void OnProgress(long value, long? maxValue = default, string unit = null, string currentItem = null);

	/// <summary>Indicates that the task has completed.</summary>
	void OnCompleted();

	/// <summary>Indicates that the task has completed with an error.</summary>
	public void OnError(Exception error);

	/// <summary>Runs a callback finally, independent of whether the task failed or succeeded.</summary>
	public BaseTask Finally(Action<Task<bool>> finalAction);

	/// <summary>Runs a callback when the task has completed.</summary>
	public BaseTask WhenCompleted(Action<Task<bool>> completedAction);
}
