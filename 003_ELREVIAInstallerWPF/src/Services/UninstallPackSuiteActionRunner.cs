/*
 * Uninstalls a suite's packages and add-ons from the installation at the action's path. Add-ons
 * the package manager reports as still used are left installed. Add-ons are compared by both Id
 * and Id2, and the unused ones are subtracted from the package list. The remaining packages are
 * uninstalled first, then the unused add-ons. The run returns true when either step removed
 * anything.
 */
using Deployment.Repository.Package;
using Deployment.Storage;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    internal sealed class UninstallPackSuiteActionRunner : InstallationActionRunnerBase<UninstallPackSuiteAction>
    {

        private readonly IInstallationTarget _installationTarget;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly IPackageManagerService _packageManagerService;

        protected override string TaskName => Resources.Title_PackageUninstallation;
        public UninstallPackSuiteActionRunner(IInstallationTarget installationTarget, IPackageRepositoryProvider packageRepositoryProvider, IPackageManagerService packageManagerService, IMessenger messenger)
           : base(messenger)
        {
            _installationTarget = installationTarget;
            _packageRepositoryProvider = packageRepositoryProvider;
            _packageManagerService = packageManagerService;

        }

        protected override async Task<bool> RunInternal(UninstallPackSuiteAction action, ObservableTask observable)
        {
            // A : Check Targetinstallation 
            var targetInstallation = _installationTarget.GetInstallationFromPath(action.DirPath);
            // An unknown path is reported only through the task description, and the run returns
            // false.
            if (targetInstallation is null)
            {
                observable.Description = string.Format(Resources.InstallationNotFound, action.DirPath);
                return false;
            }

            // Add-ons the package manager reports as used by this installation are excluded below,
            // so they stay installed.
            List<AddOn> usedAddons = _packageManagerService.GetUsedAddons(targetInstallation);
            // B : Calculate packages w/o usedPackages

            var addons = action.AddOns.Where(x => !usedAddons.Any(y => y.Key.Id == x.Key.Id && y.Key.Id2 == x.Key.Id2));


            // C : Get File of packages

            var exePackages = action.Packages.Except(addons);


            // D : Uninstall w/o Dependencies

            List<PackageInfo> uninstalledPackages = await _packageManagerService.UninstallPackagesAsync(targetInstallation, exePackages, true, observable, _installationTarget, this._packageRepositoryProvider, _messenger);

            List<AddOn> uninstalledAddons = await _packageManagerService.UninstallAddonsAsync(targetInstallation, addons, true, observable, _installationTarget, this._packageRepositoryProvider, _messenger);

            // For example, if no package but one add-on was removed the result is true; if nothing
            // was removed it is false.
            return (uninstalledAddons.Any() || uninstalledPackages.Any());
        }
    }


}
