/*
 * Creates a sandbox from a local installation chosen by its root directory, reports progress on
 * the observable task and renames the sandbox on success.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Sandbox;

using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.Services;

internal class CreateSandboxActionRunner : InstallationActionRunnerBase<CreateSandboxAction>
{
	private readonly ISandBoxService _sandBoxService;
	private readonly IInstallationTarget _installationTarget;

	public CreateSandboxActionRunner(IMessenger messenger, ISandBoxService sandBoxService, IInstallationTarget installationTarget)
		: base(messenger)
	{
		_sandBoxService = sandBoxService;
		_installationTarget = installationTarget;
	}

	protected override string TaskName => Resources.Title_SoftwareInstallation;

	protected override Task<bool> RunInternal(CreateSandboxAction action, ObservableTask observable)
	{
		// The installation is matched on AdditionalRootDirectory ignoring case; if nothing
		// matches, the task ends false with no description set.
		var installation =
			_installationTarget.GetLocalInstallations().FirstOrDefault(x => x.Info.AdditionalRootDirectory.Equals(action.InstallationPath, StringComparison.InvariantCultureIgnoreCase));

		if (installation is null)
		{
			return Task.FromResult(false);
		}

		var sandboxProgress = new SandBoxProgress();
		// Forwards each progress report to the task as current and maximum values.
		sandboxProgress.ProgressChanged += (_, info) => SandboxProgressOnProgressChanged(info, observable);

		observable.Description = Resources.CreateSandbox;
		// CreateSandbox runs synchronously, so the returned task is already complete; the base
		// class runs this method on the thread pool.
		bool success = _sandBoxService.CreateSandbox(installation, action.SandboxDirectory, out _, sandboxProgress, observable.CancellationToken);

		if (success)
		{
			_sandBoxService.RenameSandbox(action.SandboxDirectory, action.SandboxName);
		}

		return Task.FromResult(success);
	}

	private void SandboxProgressOnProgressChanged(SandBoxProgressInfo e, ObservableTask observableTask)
	{
		observableTask.OnProgress(e.Current, e.Max, null, null);
	}
}
