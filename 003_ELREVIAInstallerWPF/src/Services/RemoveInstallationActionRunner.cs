/*
 * Uninstalls the installation at the action's path. If processes are running from its location,
 * the user must first agree to terminate them. A ShowMessageException from the uninstall is shown
 * in an error dialog, and the run then still returns true; any other exception propagates to the
 * caller.
 */
using ELREVIA.Installer.WPF.ViewModels;
using ELREVIA.Installer.Exceptions;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Threading.Tasks;
using System.Windows;

namespace ELREVIA.Installer.WPF.Services
{
    internal sealed class RemoveInstallationActionRunner : InstallationActionRunnerBase<RemoveInstallationAction>
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IDialogService _dialog;
        private readonly IShellService _shellService;
        protected override string TaskName => Resources.Title_SoftwareUninstallation;

        public RemoveInstallationActionRunner(IInstallationTarget installationTarget, IMessenger messenger, IDialogService dialog, IShellService shellService)
            : base(messenger)
        {
            _installationTarget = installationTarget;
            _dialog = dialog;
            _shellService = shellService;
        }

        protected override async Task<bool> RunInternal(RemoveInstallationAction action, ObservableTask observable)
        {
            // Cancellation is only honoured before the work starts; right after this check
            // cancelling is switched off.
            if (observable.CancellationToken.IsCancellationRequested) { return false; }
            
            observable.CanCancel = false;

            observable.OnProgress(0);

            // Get the installation to uninstall by id
            var target = _installationTarget.GetInstallationFromPath(action.InstallationPath);

            // Step 1: Notify that we start the process of uninstallation
            observable.Description = string.Format(Resources.TaskDesc_Uninstalling_0, target.ProductId);

            // Each tuple holds a process name and id for a process running from the installation's
            // location.
            Tuple<string, int>[] processes = _shellService.GetRunningProcesses(target.Info.Location);

            // Step 2: Uninstall the installation
            try
            {
                if(processes.Length > 0)
                {
                    // If the user declines, the run returns false and nothing is uninstalled.
                    if(!await _dialog.ShowTerminateProcessesMessage(processes, Resources.TerminateAllProcesses))
                    {
                        return false;
                    }
                }

                return await _installationTarget.Uninstall(target, true);
            }
            catch (ShowMessageException e)
            {
                _dialog.ShowMessage(e.Message, Resources.UninstallationFailed, false, false, MessageBoxImage.Error);
                // After the message has been shown the run returns true, the same value as a
                // successful uninstall.
                return true;
            }
        }
    }
}
