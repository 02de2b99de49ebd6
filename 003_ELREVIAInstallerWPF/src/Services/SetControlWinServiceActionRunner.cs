/*
 * Looks up the installation under the action's root directory and passes its installation id to
 * the service configuration's SetDefaultControl, returning that result wrapped in an already
 * completed task. A pending cancellation or a null root directory returns false without a message.
 * A root directory with no installation is reported through Fail.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    internal sealed class SetControlWinServiceActionRunner : InstallationActionRunnerBase<SetControlWinServiceAction>
    {
        private readonly IServiceConfiguration _serviceConfig;
        private readonly IInstallationTarget _installationTarget;
        protected override string TaskName => Resources.Title_SetControlWinService;

        public SetControlWinServiceActionRunner(IServiceConfiguration serviceConfig, IInstallationTarget installationTarget, IMessenger messenger)
            : base(messenger)
        {
            _serviceConfig = serviceConfig;
            _installationTarget = installationTarget;
        }

        protected override Task<bool> RunInternal(SetControlWinServiceAction action, ObservableTask observable)
        {
            if (observable.CancellationToken.IsCancellationRequested) { return Task.FromResult(false); }
            observable.CanCancel = false;

            // A null root directory fails silently, unlike the not-found case below, which is
            // reported on the task.
            if (action.RootDirectory == null)
                return Task.FromResult(false);
            var installation = _installationTarget.GetInstallationFromRootDir(action.RootDirectory);
            if (installation is null)
                return Task.FromResult(Fail(observable, string.Format(Resources.NoTargetInstallation0Found, action.RootDirectory)));

            // The installation id, not the path, is handed to the service configuration, and its
            // boolean result becomes the task's result.
            return Task.FromResult(_serviceConfig.SetDefaultControl(installation.InstallationId));
        }
    }
}
