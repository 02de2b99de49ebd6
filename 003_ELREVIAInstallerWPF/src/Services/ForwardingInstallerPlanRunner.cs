/*
 * Runs an installer plan out of process by restarting the application elevated, passing a plan
 * file and the host's content root as arguments. If the plan has no existing file, it is first
 * exported to a JSON file in a temporary plan directory. As with the action runners, the run is
 * wrapped in an ObservableTask that is published through the messenger and executed on the thread
 * pool. Plan files inside the plan directory are deleted afterwards, and files elsewhere are left
 * in place.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

#nullable enable

namespace ELREVIA.Installer.WPF.Services;

[SuppressMessage("Design", "MA0048:File name must match type name", Justification = "Hide public implementation")]
public sealed class ForwardingInstallerPlanRunner : IInstallerPlanRunner
{
	private const string FileExtension = ".plan.json";
	private const string DirectoryName = "installer-plans";
	private readonly string _installerPlansDirectory;
	private readonly IFileSystem _fileSystem;
	private readonly IInstallationImportExport _importExport;
	private readonly IShellService _shellService;
	private readonly IMessenger _messenger;
	private readonly ILogger<ForwardingInstallerPlanRunner> _logger;
	private readonly string _contentRoot;
	private IDirectory Directory => _fileSystem.Directory;
	private IFile File => _fileSystem.File;
	private IPath Path => _fileSystem.Path;

	public ForwardingInstallerPlanRunner(
		IFileSystem fileSystem,
		IInstallationImportExport importExport,
		IShellService shellService,
		IMessenger messenger,
		ILogger<ForwardingInstallerPlanRunner> logger,
		IHostEnvironment hostEnvironment)
	{
		_fileSystem = fileSystem;
		_importExport = importExport;
		_shellService = shellService;
		_messenger = messenger;
		_logger = logger;
		_contentRoot = hostEnvironment.ContentRootPath;
		// Path reads _fileSystem, so this line must stay after that field is assigned.
		_installerPlansDirectory = Path.Combine(IOUtils.TempDirectory, DirectoryName);
	}

	public Task<bool> RunAsync(InstallerPlan plan, CancellationToken cancellationToken)
	{
		if (plan is null)
		{
			throw new ArgumentNullException(nameof(plan));
		}

		return RunAsObservableTask(plan.Name, observable => RunInternalAsync(plan, observable), cancellationToken);
	}

	private Task<bool> RunInternalAsync(InstallerPlan plan, ObservableTask observable)
	{
		if (observable.CancellationToken.IsCancellationRequested)
		{
			return Task.FromResult(false);
		}

		var file = plan.FilePath;
		if (!File.Exists(file))
		{
			// A name that sanitizes to blank falls back to "installer", and the random segment
			// gives each export a distinct file name.
			var sanitizedName = IOUtils.MakeValidFileName(plan.Name?.Trim());
			sanitizedName = string.IsNullOrWhiteSpace(sanitizedName) ? "installer" : sanitizedName;
			file = Path.Combine(_installerPlansDirectory, sanitizedName + '-' + Path.GetRandomFileName() + FileExtension);
			Directory.CreateDirectory(_installerPlansDirectory);
			_importExport.ExportInstallerPlan(plan, file);
		}

		try
		{
			if (observable.CancellationToken.IsCancellationRequested)
			{
				return Task.FromResult(false);
			}

			observable.CanCancel = false;
			// Exit code 0 counts as success; any other code is shown on the task together with a
			// pointer to the event log.
			var args = $"exe \"{file}\" --contentRoot \"{_contentRoot}\"";
			if (_shellService.RunSelfElevated(args, alwaysRun: true, out int exitCode))
			{
				bool success = exitCode == 0;
				if (!success)
				{
					var errorText = string.Format(Resources.TaskFailedWithExitCode_0, exitCode);
					observable.Description = errorText + " (" + Resources.SeeEventLog + ")";
				}

				return Task.FromResult(success);
			}

			// A process that could not be started becomes an exception, so the catch below logs it
			// and returns false.
			throw new InvalidOperationException(Resources.Error_ElevatedProcessCouldNotBeStarted);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Failed to execute installer plan '{File}'", file);
			return Task.FromResult(false);
		}
		finally
		{
			// Runs on every exit path, including early cancellation, but deletes only files inside
			// the plan directory, so a plan file supplied by the caller is kept.
			if (File.Exists(file) && IOUtils.DirectoryContains(_installerPlansDirectory, file))
			{
				File.Delete(file);
			}
		}
	}

	private async Task<bool> RunAsObservableTask(string name, Func<ObservableTask, Task<bool>> function,
		CancellationToken cancellationToken)
	{
		var observableTask = new ObservableTask(name, null, null) { Description = string.Format(Resources.Info_WaitingForTaskToFinish, name), SilentCompletion = true };
		// Cancelling the caller's token cancels the observable task.
		cancellationToken.Register(() => { observableTask.Cancel(); });
		observableTask.Task = RunOnThreadPool(() => function.Invoke(observableTask), observableTask);
		// Sent only after Task is assigned, so receivers get a task that is already running.
		_messenger.Send(observableTask);
		return await observableTask.Task;
	}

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
			// Exceptions are reported to the task, and the caller gets default, which is false for
			// bool.
			return default!;
		}
	}
}
