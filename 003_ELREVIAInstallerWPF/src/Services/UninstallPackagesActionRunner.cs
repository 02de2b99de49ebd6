/*
 * Uninstalls the selected packages from the installation at the action's path. First it keeps
 * asking the user to terminate processes running from that installation until none remain.
 * Packages go to the package manager with non-dependencies first. A Progress callback updates the
 * task's progress and description. For each package reported as successfully uninstalled, the
 * callback rebuilds the package id from name and version through FromDisplayId and removes that
 * package from the action's list. When the whole uninstall succeeds, the shown count is set to the
 * total.
 */
using TorlaRix.PackageEngine;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    internal sealed class UninstallPackagesActionRunner : InstallationActionRunnerBase<UninstallPackagesAction>
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IPackageManagerService _packageManager;
        private readonly IDialogService _dialogService;
        private readonly INavigator _navigatorService;

        protected override string TaskName => Resources.Title_PackageUninstallation;

        public UninstallPackagesActionRunner(IInstallationTarget installationTarget, IPackageManagerService packageManager, IMessenger messenger, IDialogService dialogService, INavigator navigationService)
            : base(messenger)
        {
            _installationTarget = installationTarget;
            _packageManager = packageManager;
            _navigatorService = navigationService;
            _dialogService = dialogService;
        }

        protected override async Task<bool> RunInternal(UninstallPackagesAction action, ObservableTask observable)
        {
            var installation = _installationTarget.GetInstallationFromPath(action.InstallationPath);
            if (installation == null)
            {
                return false;
            }

            // The check runs again after each confirmation, so processes that are still running
            // bring the dialog back. Declining closes the dialog and returns false.
            while(_packageManager.IsRunning(installation, out Tuple<string, int>[] runningProcesses))
            {
                if(!await _dialogService.ShowTerminateProcessesMessage(runningProcesses, Resources.Title_PackageUninstallation))
                {
                    _navigatorService.CloseDialog(null, false);
                    return false;
                }
            }

            // Do the package uninstallation
            int currentPackage = 0;
            int totalCount = action.Packages.Count;

            // Dependencies should be uninstalled last
            IOrderedEnumerable<PackageInfo> nonDependentPackagesLast = action.Packages.OrderBy(p => p.Status.IsDependency);

            // Progress<T> posts its callbacks to the synchronization context captured here, so
            // updates to the task and to action.Packages run there rather than on the uninstalling
            // thread.
            IProgress<IPackageUninstallProgress> progress = new Progress<IPackageUninstallProgress>(p =>
            {
                observable.OnProgress(p.ProgressData.Current, p.ProgressData.Total);
                if (!string.IsNullOrEmpty(p.ProgressData.Name) && !string.IsNullOrEmpty(p.ProgressData.Version))
                {
                    observable.Description = string.Format(Resources.TaskDesc_Uninstalling_0_v_1, p.ProgressData.Name, p.ProgressData.Version);        
                }
                else
                {
                    observable.Description = Resources.TaskDesc_Uninstalling;
                }

                // Only reports with a name, a version and Success set to true count as an
                // uninstalled package; all other reports only update the progress display.
                if (p.ProgressData.Version is null ||
                    p.ProgressData.Name is null ||
                    !p.ProgressData.Success.HasValue ||
                    !p.ProgressData.Success.Value)
                {
                    return;
                }

                currentPackage++;

                // Remove from installation list
                lock (action.Packages)
                {
                    var id = FromDisplayId(p.ProgressData.Name, p.ProgressData.Version);
                    // The id is rebuilt from the reported name and version. A package is removed
                    // only when PackageIdEquals matches that id.
                    var installed = action.Packages.Find(x => x.PackageIdEquals(id));
                    if (installed != null)
                    {
                        action.Packages.Remove(installed);
                    }
                }
            });

            // Cancellation is checked once, just before the uninstall starts.
            if (observable.CancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Step 2: Now uninstall all of the selected packages
            bool success = await _packageManager.UninstallPackages(installation, nonDependentPackagesLast, true, progress);

            if (success)
            {
                // On success the shown count jumps to the total, even if fewer successful reports
                // were counted. On failure it stays at the number of successful reports.
                currentPackage = totalCount;
            }
            observable.OnProgress(currentPackage, totalCount);

            return success;
        }

        /// <summary>
        /// Returns null for a missing name. Otherwise the name is taken as the key's Id when it
        /// parses as a GUID, and as Id2 when it does not.
        /// </summary>
        private PackageId FromDisplayId(string displayId, string version)
        {
            if (string.IsNullOrEmpty(displayId))
            {
                return null;
            }
            var semanticVersion = new SemanticVersion(version);
            // A name in GUID form such as "xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx" fills only Id; a
            // plain name such as "Tools.Core" falls through and fills only Id2.
            if (Guid.TryParse(displayId, out Guid guid))
            {
                PackageKey key = new PackageKey { Id = guid };
                return new PackageId(key, semanticVersion);
            }

            PackageKey id2Key = new PackageKey { Id2 = displayId };
            return new PackageId(id2Key, semanticVersion);
        }
    }
}
