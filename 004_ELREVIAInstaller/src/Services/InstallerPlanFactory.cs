/*
 * Builds `InstallerPlan` objects, each a named, ordered list of `IInstallerAction`s, for
 * installing, updating and uninstalling packages, removing, repairing and patching installations,
 * configuring two services, and installing prerequisites. Each public method validates its
 * arguments first and throws `ArgumentNullException` or `ArgumentException` before it builds any
 * action. The order of the list is the order of work, so it encodes sequencing: Repair removes
 * every installation before recreating any, and Patch creates the new installation before it
 * removes the old one. Each method that adds an `InstallPackagesAction` first writes the user's
 * environment variables to a fresh temp file and gives that file's path to the action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Services
{
    public static class InstallerPlanFactory
    {
        public static InstallerPlan UpdatePackages(Installation installation, IEnumerable<PackageInfo> packages,
            bool includeDependencies, bool silent)
        {
            // Passes no package files, so at least one package is needed. The plan name is then
            // replaced with the update name.
            var plan = InstallPackages(installation, packages, null, includeDependencies, silent);
            plan.Name = Resources.PlanName_UpdatePackages;

            return plan;
        }

        public static InstallerPlan InstallPackages(Installation installation, IEnumerable<PackageInfo> packages,
            IEnumerable<string> packageFiles, bool includeDependencies, bool silent, string? channel = null)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            if (packages == null)
            {
                packages = Array.Empty<PackageInfo>();
            }

            if (packageFiles == null)
            {
                packageFiles = Array.Empty<string>();
            }

            // Null inputs have already become empty arrays, so this throws only when both the
            // package list and the file list are empty.
            if (!packages.Any() && !packageFiles.Any())
            {
                throw new ArgumentException(Resources.Error_NoPackagesToInstallWereSpecified, nameof(packages));
            }

            // A channel is needed only if some package has a blank `Path`. In that case either the
            // explicit `channel` or the installation's `AddOnChannel` must be non-blank.
            if (packages.Any(p => string.IsNullOrWhiteSpace(p.Path))
                && string.IsNullOrWhiteSpace(installation.Settings.AddOnChannel)
                && string.IsNullOrWhiteSpace(channel))
            {
                throw new ArgumentException(Resources.Error_InstallationHasNoValidAddOnChannel, nameof(installation));
            }

            var actions = new List<IInstallerAction>();

            // `GetRandomFileName` gives a unique name under the temp folder. The variables are
            // written now, while the plan is built, not when the action runs.
            var envFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            UserEnvironmentVariables.SerializeUserEnvironmentVariables(envFile);

            // An explicit channel takes priority. A null or whitespace argument falls back to the
            // installation's `AddOnChannel`.
            var installationChannel = !string.IsNullOrWhiteSpace(channel)
                ? channel
                : installation.Settings.AddOnChannel;
            var install = new InstallPackagesAction(packages, packageFiles, installationChannel, includeDependencies, silent)
            {
                InstallationPath = installation.Info.AdditionalRootDirectory,
                Requires64Bit = installation.Info.ProductId.Bit == 64,
                UserEnvironmentVariableFile = envFile
            };
            actions.Add(install);

            return new InstallerPlan(actions, Resources.PlanName_InstallPackages);
        }

        public static InstallerPlan UninstallPackages(Installation installation, IEnumerable<PackageInfo> packages,
            bool silent)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            if (packages == null)
            {
                packages = Array.Empty<PackageInfo>();
            }

            // Unlike `InstallPackages`, there is no file-list alternative, so an empty or null
            // package list is rejected.
            if (!packages.Any())
            {
                throw new ArgumentException("packages cannot be empty", nameof(packages));
            }

            var actions = new List<IInstallerAction>();

            var uninstallAction = new UninstallPackagesAction(packages, silent)
            {
                InstallationPath = installation.Info.AdditionalRootDirectory
            };
            actions.Add(uninstallAction);

            return new InstallerPlan(actions, Resources.PlanName_UninstallPackages);
        }

        public static InstallerPlan Uninstall(Installation installation)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            // Removal needs only the installation's additional root directory. There are no
            // channel or package checks.
            return new InstallerPlan(new[]
            {
                new RemoveInstallationAction(installation.Info.AdditionalRootDirectory)
            }, Resources.PlanName_Uninstall);
        }

        public static InstallerPlan Repair(IEnumerable<Installation> installations, bool noPackages, bool silent)
        {
            if (installations == null)
            {
                throw new ArgumentNullException(nameof(installations));
            }

            if (!installations.Any())
            {
                throw new ArgumentException("installations to repair cannot be empty", nameof(installations));
            }

            // Only installations that have add-ons need an add-on channel, because only they get a
            // package install step below.
            if (installations.Any(i => i.AddOns?.Count > 0 && string.IsNullOrWhiteSpace(i.Settings.AddOnChannel)))
            {
                throw new ArgumentException(Resources.Error_InstallationHasNoValidAddOnChannel, nameof(installations));
            }

            // Runs before any action is created, so a failing check produces no plan at all.
            VerifyCanBeRestored(installations);

            var actions = new List<IInstallerAction>();

            // Every removal is queued before any creation, so all listed installations are removed
            // first and then rebuilt.
            foreach (var installation in installations)
            {
                actions.Add(new RemoveInstallationAction(installation.Info.AdditionalRootDirectory));
            }

            foreach (var installation in installations)
            {
                var setupChannel = installation.Settings.SetupChannel;
                var addOnChannel = installation.Settings.AddOnChannel;
                // The installation is recreated at its original location and name, with its setup
                // and add-on channels.
                actions.Add(new CreateInstallationAction(installation.ProductId, installation.Info.Location,
                    installation.Info.Name, setupChannel, noPackages, silent, true,
                    installation.Settings.AddOnChannel));

                if (installation.AddOns?.Count > 0)
                {
                    // Ascending by reference count; a null count sorts before every number. For
                    // example, counts {2, null, 0} install in the order null, 0, 2. The `Select`
                    // is deferred and is enumerated when the action reads it.
                    var addonsToInstall = installation.AddOns
                                                      .OrderBy(a => a.References?.Count)
                                                      .Select(a => new PackageInfo(a));

                    var envFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    UserEnvironmentVariables.SerializeUserEnvironmentVariables(envFile);

                    // Dependencies are not added, and no `InstallationPath` is set here, unlike in
                    // `InstallPackages`.
                    var installAction = new InstallPackagesAction(addonsToInstall, null, addOnChannel,
                        false, silent)
                    {
                        Requires64Bit = installation.ProductId.Bit == 64,
                        UserEnvironmentVariableFile = envFile
                    };
                    actions.Add(installAction);
                }
            }

            return new InstallerPlan(actions, Resources.PlanName_Repair);
        }

        /// <summary>
        /// Groups the installations by root directory and inspects the first installation of each
        /// group. If that installation is in an additional folder and the group covers at least as
        /// many entries as that installation's additional folders, then every input installation,
        /// not just the group, must have a setup id and a setup channel. For example, a group of 2
        /// with 2 additional folders is checked, while a group of 1 with 3 is skipped.
        /// </summary>
        private static void VerifyCanBeRestored(IEnumerable<Installation> installations)
        {
            var additionalInstallations = installations.GroupBy(i => i.Info.RootDirectory);
            foreach (var installationGroup in additionalInstallations)
            {
                var folderCount = installationGroup.Count();
                var installation = installationGroup.First();

                var additionalFoldersCount = installation.GetAdditionalFolders().Count();
                if (installation.Info.IsAdditionalFolder() && folderCount >= additionalFoldersCount)
                {
                    if (!installations.All(i => i.ProductId.GetSetupId(out _)))
                    {
                        throw new ArgumentException(
                            $"Cannot restore installations in {installation.Info.Location} without a setup id.",
                            nameof(installations));
                    }

                    if (installations.Any(i => string.IsNullOrWhiteSpace(i.Settings.SetupChannel)))
                    {
                        throw new ArgumentException(
                            $"Cannot restore installations in {installation.Info.Location} without a setup channel.",
                            nameof(installations));
                    }
                }
            }
        }

        public static InstallerPlan Patch(Installation installation, IEnumerable<PackageInfo> packagesToInstall,
            ArtifactId<SetupKey, SetupVersion> newVersion, bool noPackages, bool keepOldInstallation,
            IEnumerable<IInstallationProvider> installationProviders)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            if (newVersion == null)
            {
                throw new ArgumentNullException(nameof(newVersion));
            }

            var oldDisplayedProductId = installation.ProductId;
            // The new product id is derived from the target setup key and its patch, hotfix, build
            // and annotation parts, resolved through the providers.
            var productKey = installationProviders.GetProductKey(newVersion.Key);
            var newDisplayedProductId = installationProviders.GetProductId(productKey,
                installationProviders.GetProductVersion(productKey, newVersion.Version.Patch,
                    newVersion.Version.Hotfix, newVersion.Version.Build, newVersion.Version.Annotation));

            // This null check runs only after the providers have computed the new id.
            if (oldDisplayedProductId == null)
            {
                throw new ArgumentNullException(nameof(installation), @"ProductId cannot be null.");
            }

            // Identical product ids mean the patch would not change the version.
            if (installation.ProductId.Equals(newDisplayedProductId))
            {
                throw new ArgumentException("Patch to the same setup version is not possible.", nameof(newVersion));
            }

            // The cast selects the `IProductKey` overload of `Equals`. A mismatch there is treated
            // as a different product generation.
            if (!installation.ProductId.Equals((IProductKey)newDisplayedProductId))
            {
                throw new ArgumentException("Patch to a different product generation is not possible.",
                    nameof(newVersion));
            }

            if (string.IsNullOrWhiteSpace(installation.Settings.SetupChannel))
            {
                throw new ArgumentException("Installation has no valid setup channel.", nameof(installation));
            }

            if (packagesToInstall != null && packagesToInstall.Any() &&
                string.IsNullOrWhiteSpace(installation.Settings.AddOnChannel))
            {
                throw new ArgumentException(Resources.Error_InstallationHasNoValidAddOnChannel, nameof(installation));
            }

            var actions = new List<IInstallerAction>();
            var setupChannel = installation.Settings.SetupChannel;
            var addOnChannel = installation.Settings.AddOnChannel;

            // Location is null here, unlike in Repair. The new installation is created
            // non-silently.
            actions.Add(new CreateInstallationAction(newDisplayedProductId, null, installation.Info.Name, setupChannel,
                noPackages, false, true, installation.Settings.AddOnChannel));

            if (packagesToInstall != null && packagesToInstall.Any())
            {
                // Installs the packages in ascending `ReferenceCount` order.
                var addonPackages = packagesToInstall.OrderBy(p => p.ReferenceCount);

                var envFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                UserEnvironmentVariables.SerializeUserEnvironmentVariables(envFile);

                actions.Add(new InstallPackagesAction(addonPackages, null, addOnChannel,
                    false, false)
                {
                    Requires64Bit = installation.ProductId.Bit == 64,
                    UserEnvironmentVariableFile = envFile
                });
            }

            // Removal is queued last, so the old installation is removed only after the new one
            // and its packages have been set up.
            if (!keepOldInstallation)
            {
                actions.Add(new RemoveInstallationAction(installation.Info.AdditionalRootDirectory));
            }

            return new InstallerPlan(actions, Resources.PlanName_Patch);
        }

        public static InstallerPlan SetDefaultGatewayService(IInstallationInfo installation)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            // The Boolean result of `GetSetupId` is ignored, and the id is passed on as text with
            // trailing whitespace trimmed.
            installation.ProductId.GetSetupId(out var setupId);
            // This `InstallerPlan` overload takes the name first and then the actions.
            return new InstallerPlan(Resources.ActionName_SetDefaultGatewayService, new IInstallerAction[]
            {
                new SetDefaultGatewayServiceAction(installation.RootDirectory, setupId.ToString().TrimEnd())
            });
        }

        public static InstallerPlan SetControlWinService(IInstallationInfo installation)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            installation.ProductId.GetSetupId(out var setupId);
            return new InstallerPlan(Resources.ActionName_SetControlWinService, new IInstallerAction[]
            {
                new SetControlWinServiceAction(installation.RootDirectory, setupId.ToString().TrimEnd())
            });
        }

        /// <summary>
        /// Overload for a single sandbox root directory.
        /// </summary>
        public static InstallerPlan Prerequisites(string sandboxRootDir)
        {
            return new InstallerPlan(Resources.PlanName_InstallPrerequisites, new IInstallerAction[]
            {
                new InstallPrerequisitesAction(sandboxRootDir)
            });
        }
        /// <summary>
        /// Overload for several sandbox root directories, all handled by one action.
        /// </summary>
        public static InstallerPlan Prerequisites(List<string> sandboxRootDirs)
        {
            return new InstallerPlan(Resources.PlanName_InstallPrerequisites, new IInstallerAction[]
            {
                new InstallPrerequisitesAction(sandboxRootDirs)
            });
        }
    }
}
