/*
 * Installs a list of packages into one installation. It first filters the list by config and by a
 * blacklist check the user must confirm, then opens the installation wizard dialog. While the
 * dialog is open, a messenger handler listens for PackageInstalledMessage for the same
 * installation path. Each such message removes the matching package or package file from the
 * action's lists, so when the dialog closes these lists hold only what was not installed. The run
 * succeeds only when both lists are empty. The user environment variables file is deleted once the
 * dialog has closed.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.WPF.Messages;

namespace ELREVIA.Installer.WPF.Services
{
    internal sealed class InstallPackagesActionRunner : InstallationActionRunnerBase<InstallPackagesAction>
    {
        private readonly INavigator _navigator;
        private readonly Config _config;
        private readonly IBlackListChecker _blackListChecker;

        protected override string TaskName => Resources.Title_PackageInstallation;

        public InstallPackagesActionRunner(INavigator navigator, IMessenger messenger, ISettingsProvider settingsProvider, IBlackListChecker blackListChecker)
            : base(messenger)
        {
            _navigator = navigator;
            _config = settingsProvider.GetConfig();
            _blackListChecker = blackListChecker;
        }

        protected override async Task<bool> RunInternal(InstallPackagesAction action, ObservableTask observable)
        {
            // The config's NoInstall check, keyed by both Id and Id2, is applied before the
            // blacklist check sees the list.
            action.Packages.Detach(p => _config.NoInstall(p.Key.Id, p.Key.Id2));
           
            string oldDescription = observable.Description;
            observable.Description = "Checking blacklist";
            var blackListResult = await _blackListChecker.CheckPackageBlackList(action.InstallationPath, action.Packages);
            // Stops when the blacklist says packages are not to be checked, or when the
            // confirmation is false or null; null counts as not confirmed through the "?? false".
            if(!blackListResult.shouldCheckPackages || !(blackListResult.confirmSelectionResult ?? false))
            {
                return false;// The user aborted
            }

            // Add-ons the blacklist marks for removal are matched on both Id and Id2. The add-ons
            // it adds are wrapped as PackageInfo and appended after that.
            action.Packages.Detach(p => blackListResult.addOnsToRemove.Any(a => (a.Key.Id == p.Key.Id) && (a.Key.Id2 == p.Key.Id2)));
            action.Packages.AddRange(blackListResult.addOnsToInstall.Select(x => new PackageInfo(x)));

            observable.Description = oldDescription;

            // Show the installation page with all given packages
            var parameter = new MetadataOverviewParameter
            {
                PackagesToInstall = action.Packages.ToArray(),
                Channel = action.Channel,
                TargetInstallationPath = action.InstallationPath,
                PackageFilePaths = action.PackageFiles,
                SkipDependencyResolution = !action.IncludeDependencies,
                UserEnvironmentVariablesFile = action.UserEnvironmentVariableFile,
                HideInUI = action.HideInUI,
                HideReferencesInUI = action.HideReferencesInUI,
            };

            // A fresh object serves as the recipient, so UnregisterAll in the finally block
            // removes only this handler and no other registrations.
            var recipient = new object();
            try
            {

                _messenger.Register<PackageInstalledMessage>(recipient, (a, msg) =>
                {
                    // Messages for other installations are ignored; PathCompare returns 0 for the
                    // same path.
                    if (IOUtils.PathCompare(msg.InstallationPath, action.InstallationPath) != 0)
                    {
                        return;
                    }


                    // A message may carry a package id, a package file or both, and each is
                    // removed on its own; a message with no match in the list changes nothing.
                    if (msg.PackageId != null)
                    {
                        lock (action.Packages)
                        {
                            var removed = action.Packages.Find(p => p.PackageIdEquals(msg.PackageId));
                            if (removed != null)
                            {
                                action.Packages.Remove(removed);
                            }
                        }
                    }

                    if (msg.PackageFile == null)
                    {
                        return;
                    }

                    lock (action.PackageFiles)
                    {
                        action.PackageFiles.Remove(msg.PackageFile);
                    }


                });
                // The handler stays registered only while this await is pending, so messages sent
                // after the dialog closes are not counted.
                await _navigator.ShowDialogAsync("installation-wizard-main", Resources.InstallationWizardTitle, parameter);
            }
            finally
            {
                _messenger.UnregisterAll(recipient);
            }

            // Cleanup env var file
            await FileUtils.DeleteFiles(parameter.UserEnvironmentVariablesFile);

            // For example, if 3 packages were given and the wizard reported 2 as installed, one
            // remains and the run returns false.
            return action.Packages.Count == 0 && action.PackageFiles.Count == 0;
        }
    }
}
