/*
 * Common base for installer action runners. Each runner declares the action type it handles, and
 * RunAsync wraps its RunInternal in an ObservableTask. That task is linked to the caller's
 * cancellation token, published through the messenger and run on the thread pool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using ELREVIA.Installer.Services;

using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.Services;

internal abstract class InstallationActionRunnerBase<TAction> : IInstallerActionRunner
	where TAction : IInstallerAction
{
	protected readonly IMessenger _messenger;

	protected InstallationActionRunnerBase(IMessenger messenger)
	{
		_messenger = messenger;
	}

	public Type ActionType => typeof(TAction);

	protected abstract string TaskName { get; }

	protected abstract Task<bool> RunInternal(TAction action, ObservableTask observable);

	public Task<bool> RunAsync(IInstallerAction action, CancellationToken cancellationToken)
	{
		// The cast throws if the action is not a TAction, so callers must choose the runner by
		// ActionType.
		return RunAsObservableTask(TaskName, ot => RunInternal((TAction)action, ot), cancellationToken);
	}

	private async Task<bool> RunAsObservableTask(string name, Func<ObservableTask, Task<bool>> function,
		CancellationToken cancellationToken)
	{
		var observableTask = new ObservableTask(name, null, null) { SilentCompletion = true };
		cancellationToken.Register(() => { observableTask.Cancel(); });
		observableTask.Task = RunOnThreadPool(() => function.Invoke(observableTask), observableTask);
		_messenger.Send(observableTask);
		return await observableTask.Task;
	}

	/// <summary>
	/// Sets the reason as the task description and returns false, so callers can write return
	/// Fail(...).
	/// </summary>
	protected static bool Fail(ObservableTask observable, string reason)
	{
		if (observable is not null)
		{
			observable.Description = reason;
		}

		return false;
	}

	/// <summary>
	/// OnCompleted is called even when the result is false; only an exception goes to OnError,
	/// after which false is returned.
	/// </summary>
	private static async Task<T> RunOnThreadPool<T>(Func<Task<T>> function, ObservableTask observableTask)
	{
		try
		{
			var result = await Task.Run(function).ConfigureAwait(false);
			observableTask.OnCompleted();
			return result;
		}
		catch (Exception e)
		{
			observableTask.OnError(e);
			return default;
		}
	}
}
