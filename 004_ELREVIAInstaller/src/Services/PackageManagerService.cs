using TorlaRix.PackageEngine;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Installer.Services.Sandbox;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// <see cref="IPackageManagerService"/> that uses the installation's cached <see cref="IPackageRepository"/>
    /// </summary>
    public sealed class PackageManagerService : IPackageManagerService
    {
        /// <summary>
        /// Package managers older than this version reject the signature-verification call.
        /// Supports reports the feature as unavailable below it, and GetSignatureVerifications
        /// throws NotSupportedException.
        /// </summary>
        private static readonly SemanticVersion MinVersion_GetSignatureVerifications = new("3.5.19.0");
        /// <summary>
        /// Below this package manager version, uninstalls fall back to one process per package
        /// (UninstallSequentially) instead of a single batched --uninstall argument.
        /// </summary>
        private static readonly SemanticVersion MinVersion_UninstallAll = new("3.5.21.0");
        private readonly IShellService _shellService;
        private readonly ILocalPackageHandler _localPackageHandler;
        private readonly ISettingsProvider _settingsProvider;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly IPlugInCacheService _plugInCacheService;
        private readonly ISandBoxService _sandBoxService;
        private readonly IFileSystem _fileSystem;
        private readonly IPackageEngineService _packageEngineService;

        /// <summary>
        /// Identifies the license provider enabler by Guid and Id2. It is matched with
        /// PackageKeyEquals so that PreventInstallation_LicenseProviderEnabler can refuse to
        /// install a version not newer than the one already installed.
        /// </summary>
        private readonly PackageKey PackageKey_LicenseProviderEnabler = new()
        {
            Id = new Guid("9414C814-DC18-47CF-B950-239A65A0FE2E"),
            Id2 = "ELREVIA.LicenseProviderEnabler"
        };
        /// <summary>
        /// Placeholder key and version for the PackageInfo built by InstallPackage. Only Path, Name
        /// and Status of that instance are read on the install path, so the key is never compared
        /// against real packages.
        /// </summary>
        private readonly PackageKey _dummyKey = new()
        {
            Id = Guid.Empty
        };
        private readonly SemanticVersion _dummyVersion = new("0.0.0.0");

        public PackageManagerService(IShellService shellService, ILocalPackageHandler localPackageHandler, ISettingsProvider settingsProvider, IPackageRepositoryProvider packageRepositoryProvider,
                                     IPlugInCacheService plugInCacheService, ISandBoxService sandboxService, IFileSystem fs, IPackageEngineService packageEngineService)
        {
            _shellService = shellService;
            _localPackageHandler = localPackageHandler;
            _settingsProvider = settingsProvider;
            _packageRepositoryProvider = packageRepositoryProvider;
            _plugInCacheService = plugInCacheService;
            _sandBoxService = sandboxService;
            _fileSystem = fs;
            _packageEngineService = packageEngineService;
        }

        /// <inheritdoc/>
        public bool Supports(IInstallationInfo installation, PackageManagerFeature feature)
        {
            // A null installation reports no features instead of throwing, so callers can probe
            // Supports before an installation is resolved.
            if (installation == null)
            {
                return false;
            }

            // Unknown features default to false. A newly added PackageManagerFeature stays
            // disabled until it gets an arm here.
            return feature switch
            {
                PackageManagerFeature.Install => true,
                PackageManagerFeature.InstallPackages => installation.ProductId.IsModular, // Moduls only
                PackageManagerFeature.GetSignatureVerifications => installation.GetPackageManagerVersion().IsGreaterOrEqual(MinVersion_GetSignatureVerifications),
                PackageManagerFeature.UninstallAll => installation.GetPackageManagerVersion().IsGreaterOrEqual(MinVersion_UninstallAll),
                _ => false
            };
        }

        /// <inheritdoc/>
        public bool IsRunning(Installation installation, out Tuple<string, int>[] fileNames)
            => (fileNames = _shellService.GetRunningProcesses(installation.Info.RootDirectory)).Length != 0;

        /// <inheritdoc/>
        /// <remarks>
        /// Exposed for use in earlier ELREVIA installer versions (&lt;3.5.13.30) that do not support <see cref="InstallPackages(IInstallationInfo, IEnumerable{PackageInfo}, IEnumerable{string}, bool, IProgress{IPackageInstallProgress}, string, CancellationToken)"/>.
        /// </remarks>
        public Task<bool> InstallPackage(Installation installation, IEnumerable<string> targetProfiles, string path, bool silent, CertificateInformation certificate,
                                         IProgress<IPackageInstallProgress> progress, string userEnvironmentVariablesFile, CancellationToken cancellationToken)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }
            // The existence check runs before the running-process check and the metadata read,
            // because both metadata reads below open this path.
            if (!File.Exists(path))
            {
                throw new ArgumentException(string.Format(Resources.Error_FileNotFound_0, path), nameof(path));
            }
            // A null profile list means all profiles of the installation. An explicitly empty list
            // is still rejected below.
            if (targetProfiles == null)
            {
                targetProfiles = installation.Info.GetProfiles();
            }
            if (!targetProfiles.Any())
            {
                throw new InvalidOperationException(Resources.NoProfilesFound);
            }
            // A token that is already cancelled returns false without touching the file system or
            // starting a process.
            if (cancellationToken.IsCancellationRequested)
            {
                return Task.FromResult(false);
            }

            // Check if the installation is currently running subprocesses.
            // This can be considered a bug unfortunately.
            // As long as one of those processes keeps a handle to a file before the PackageManager uses it to install the package, the file cannot be updated.
            // Therefore, we need to prevent the installation of packages while one or more installation subprocesses are running.
            if (IsRunning(installation, out _))
            {
                throw new InvalidOperationException(string.Format(Resources.CannotInstallPackagesWhileProcessesAreRunningInDirectory0, installation.Info.RootDirectory));
            }

            // 1) Check 64 bit compatibility of the package (Extra check of SelectPackages(...) to avoid wrong packages)
            if (installation.Info.ProductId.Bit == 64)
            {
                // The metadata is read synchronously by blocking on the task, because this method
                // returns a Task without being async. Metadata that cannot be read (null) skips
                // the 64-bit check instead of failing it.
                using (var metadata = _localPackageHandler.GetMetadataDownloadFromFile(path).GetAwaiter().GetResult())
                {
                    if (metadata != null && !_localPackageHandler.Is64BitCompatible(metadata))
                    {
                        throw new InvalidOperationException(Resources.PackageIsNot64BitCompatible);
                    }
                }
            }

            // 2) Check target packages require a higher installer version than currently available
            var availablePackageManagerVersion = installation.GetPackageManagerVersion();
            // A missing manifest or an absent RequiredInstallerVersion both mean no minimum, so
            // the version check is skipped.
            var requiredPackageManagerVersion = _localPackageHandler.GetLocalPackageManifest(path)?.RequiredInstallerVersion;
            if (requiredPackageManagerVersion != null && !availablePackageManagerVersion.IsGreaterOrEqual(requiredPackageManagerVersion))
            {
                throw new InvalidOperationException(string.Format(Resources.PackageRequiresPackageManagerVersion0InstalledVersion1, requiredPackageManagerVersion, availablePackageManagerVersion));
            }

            // Create ad-hoc PackageInfo instance to meet the interface
            var package = new PackageInfo(_dummyKey, _dummyVersion, Path.GetFileName(path), false)
            {
                Path = path
            };
            package.Status.Availability = PackageAvailability.Local;
            package.Status.Is64BitCompatible = true;
            package.Status.RequiredInstallerVersion = null;
            package.Status.AcceptedPackageSignature = certificate == null ? null : new AcceptedPackageSignature(certificate);

            // The file reaches the package manager only through Path. Availability is forced to
            // Local and the two compatibility fields are neutralised because the checks above
            // already covered this file.
            return InstallPackagesInternalAsync(installation.Info, new[] { package }, targetProfiles, silent, progress, cancellationToken, userEnvironmentVariablesFile);
        }

        /// <inheritdoc/>
        /// <remarks>
        /// Requires Elrevia &gt;= 3.5.13.30.
        /// </remarks>
        public Task<bool> InstallPackages(IInstallationInfo installation, IEnumerable<PackageInfo> packages, IEnumerable<string> profiles, bool silent,
                                          IProgress<IPackageInstallProgress> progress, string userEnvironmentVariablesFile, CancellationToken cancellationToken)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }
            if (packages == null)
            {
                throw new ArgumentNullException(nameof(packages));
            }
            // A null profile list means all installation profiles. An explicitly empty list throws
            // below.
            if (profiles == null)
            {
                profiles = installation.GetProfiles();
            }
            if (!profiles.Any())
            {
                throw new InvalidOperationException(Resources.NoProfilesFound);
            }

            // Check if the installation is currently running subprocesses.
            // This can be considered a bug unfortunately.
            // As long as one of those processes keeps a handle to a file before the PackageManager uses it to install the package, the file cannot be updated.
            // Therefore, we need to prevent the installation of packages while one or more installation subprocesses are running.
            if (_shellService.GetRunningProcesses(installation.RootDirectory)?.Length > 0)
            {
                throw new InvalidOperationException(string.Format(ELREVIA.Installer.Properties.Resources.CannotInstallPackagesWhileProcessesAreRunningInDirectory0, installation.RootDirectory));
            }

            // Read once outside the loop. Every package is checked against the same installed
            // package manager version.
            var packageManagerVersion = installation.GetPackageManagerVersion();

            // Validation completes for every package before any process starts, so one bad entry
            // aborts the whole batch with nothing installed.
            foreach (var package in packages)
            {
                if (!File.Exists(package.Path))
                {
                    throw new ArgumentException(string.Format(ELREVIA.Installer.Properties.Resources.Error_FileNotFound_0, package.Path), nameof(packages));
                }
                // Status fields such as RequiredInstallerVersion and Is64Bit are only meaningful
                // once Availability is Local, so anything else is treated as an uninitialised
                // status.
                if (package.Status.Availability != PackageAvailability.Local)
                {
                    throw new ArgumentException($"{nameof(PackageInfo)}.{nameof(PackageInfo.Status)} not initialized: {package.Name}");
                }

                // Check 64 bit compatibility
                if (installation.ProductId.Bit == 64 && !_localPackageHandler.IsLocalPackage64BitCompatible(package))
                {
                    throw new InvalidOperationException(Resources.PackageIsNot64BitCompatible);
                }

                // Check package manager compatibility
                if (package.Status.RequiredInstallerVersion != null && !packageManagerVersion.IsGreaterOrEqual(package.Status.RequiredInstallerVersion))
                {
                    throw new InvalidOperationException(string.Format(Resources.PackageRequiresPackageManagerVersion0InstalledVersion1, package.Status.RequiredInstallerVersion, packageManagerVersion));
                }
            }

            // InstallPackagesInternalAsync may enumerate packages several times (Skip, GroupBy,
            // Except), so callers should pass a materialised collection.
            return InstallPackagesInternalAsync(installation, packages, profiles, silent, progress, cancellationToken, userEnvironmentVariablesFile);
        }

        public Task<bool> UninstallPackage(Installation installation, ArtifactId<PackageKey, SemanticVersion> packageId, bool silent)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }
            if (packageId == null)
            {
                throw new ArgumentNullException(nameof(packageId));
            }

            // Wrapped into a one-element list so that a single uninstall takes the same path as a
            // batch, including the UninstallAll switch for newer package managers.
            List<ArtifactId<PackageKey, SemanticVersion>> packageList = new List<ArtifactId<PackageKey, SemanticVersion>>() { packageId };

            return UninstallPackageInternalAsync(packageList, installation, silent, progress: null);
        }

        /// <inheritdoc/>
        public Task<bool> MigrateToAdditionalFolder(Installation installation) => MigrateToAdditionalFolder(installation, "Default");

        /// <inheritdoc/>
        public Task<bool> MigrateToAdditionalFolder(Installation installation, string installationName)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }

            // If the installation does not support additional folders, the folder exists or already has some additional folders, we are done.
            if (!installation.ProductId.IsModular || installation.Info.IsAdditionalFolder() || installation.Info.GetAdditionalFolders().Any())
            {
                // Since this is a backup, migration is not necessary.
                // The caller promised to call this method after a migration was performed, so we return true.
                return Task.FromResult(true);
            }

            // Check if the installation is currently running subprocesses.
            // This can be considered a bug unfortunately.
            // As long as one of those processes keeps a handle to a file before the PackageManager uses it to install the package, the file cannot be updated.
            // Therefore, we need to prevent the migration of packages while one or more installation subprocesses are running.
            if (IsRunning(installation, out _))
            {
                // This would mean that migration does not work and the installer will not show any installations.
                throw new InvalidOperationException(string.Format(Resources.CannotMigrateWhileProcessesAreRunningInDirectory0, installation.Info.RootDirectory));
            }

            return MigrateToAdditionalFolderAsync(installation, installationName);
        }

        /// <inheritdoc/>
        public Task<AcceptedPackageSignature[]> GetSignatureVerifications(IInstallationInfo installation, IEnumerable<PackageSignatureData> signatures)
        {
            if (installation == null)
            {
                throw new ArgumentNullException(nameof(installation));
            }
            // Null or empty input returns an empty array without checking the package manager
            // version. That check only applies once there is something to verify.
            if (signatures == null || !signatures.Any())
            {
                return Task.FromResult(Array.Empty<AcceptedPackageSignature>());
            }

            var availablePackageManagerVersion = installation.GetPackageManagerVersion();
            if (!availablePackageManagerVersion.IsGreaterOrEqual(MinVersion_GetSignatureVerifications))
            {
                throw new NotSupportedException($"{nameof(GetSignatureVerifications)} is not supported for PackageManager version {availablePackageManagerVersion}");
            }

            return GetSignatureVerificationsAsync(installation, signatures);
        }

        /// <inheritdoc/>
        public Task<bool> UninstallPackages(Installation installation, IEnumerable<ArtifactId<PackageKey, SemanticVersion>> packages, bool silent, IProgress<IPackageUninstallProgress> progress) =>
            UninstallPackageInternalAsync(packages, installation, silent, progress);

        /// <inheritdoc/>
        public async Task<bool> CanPackagesBeInstalled(Installation installation, List<PackageInfo> packages, List<string> messages, Func<bool, Task<SemanticVersion?>> getAvailablePackageManagerVersion, bool silent = true, CancellationToken cancellationToken = default)
        {
            // Every check runs even after an earlier one fails, so messages collects all problems
            // at once. Cancellation is the only early exit, and it returns false.
            var packagesAvailable = InstallationCompatibilityChecks.CheckPackageAvailability(packages, messages);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var packageManagerAccepted = await InstallationCompatibilityChecks.CheckPackageManager(installation.Info, packages, getAvailablePackageManagerVersion, messages, silent);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // PreventInstallation returns true when installation must be blocked, hence the
            // negation.
            var installationAllowed = !await PreventInstallation(installation, packages, messages);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            var packageInstallationAccepted = await InstallationCompatibilityChecks.CheckPackageInstallation(installation.Info, packages, messages, _packageRepositoryProvider, installation.Settings.AddOnChannel, _plugInCacheService, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Runs last and without a cancellation check. A true result means an installed
            // add-on's reference range excludes one of the packages, and that turns the overall
            // result false.
            bool packageConflictsWithReferences = AnyPackageBreaksReferences(packages, installation, messages);

            return packagesAvailable && packageManagerAccepted && packageInstallationAccepted && installationAllowed && packageConflictsWithReferences == false;
        }

        private bool AnyPackageBreaksReferences(List<PackageInfo> packages, Installation installation, List<string> messages)
        {
            // A null AddOns list is treated as "nothing installed", so no reference can be broken.
            List<AddOn> installedAddOns = installation.AddOns ?? new List<AddOn>();

            if (!packages.Any() || !installedAddOns.Any())
            {
                return false;
            }

            var messagedAdded = false;

            var messageSyncObject = new object();
            // Only add-ons that declare references are scanned. The filtered list is built once
            // and shared read-only by all parallel iterations.
            var installedAddOnsWithReferences = installedAddOns.Where(x => x.References != null && x.References.Count > 0).ToList();

            // Packages are checked in parallel. Only messages is guarded by messageSyncObject, so
            // the order of added messages is not deterministic.
            Parallel.ForEach(packages, package =>
            {
                foreach (var addOn in installedAddOnsWithReferences)
                {
                    foreach (var reference in addOn.References)
                    {
                        // When a message is returned, messagedAdded is set to true
                        // When it is returned twice, it does not matter because we only return if a message was added
                        // Therefore we can avoid locking here, because it does not matter if someone sets it to true at any point.
                        // Also it does not provide the necessary error messages if we lock here.
                        if (CheckReference(reference, package, messages, messageSyncObject, addOn)) { messagedAdded = true; }
                    }
                }
            });

            return messagedAdded;
        }

        private bool CheckReference(PackageReference referenceInformation, PackageInfo package, List<string> messages, object messageSyncObject, AddOn installedAddOn)
        {
            var messageAdded = false;
            // Only references that point at this package matter. A reference with neither a
            // minimum nor a maximum accepts any version.
            if (ReferenceMatchesPackage(referenceInformation, package))
            {
                if (referenceInformation.MaximumVersion != null || referenceInformation.MinimumVersion != null)
                {
                    // An optional reference never blocks, even when the version falls outside its
                    // range.
                    if (!package.Version.MatchesRange(referenceInformation) && !referenceInformation.Optional)
                    {
                        messageAdded = true;
                        lock (messageSyncObject)
                        {
                            var message = string.Format(Resources._0_PreventsInstallationOf_1_InVersion_2, installedAddOn.Name, package.DisplayId(), package.Version);
                            messages.Add(message);
                        }
                    }
                }
            }

            return messageAdded;
        }

        private bool ReferenceMatchesPackage(PackageReference referenceInformation, PackageInfo package)
        {
            // The non-short-circuit | evaluates both sides, so Id2.Equals runs even when the Guids
            // match. A reference whose Key.Id is not a Guid is matched on Id2 alone, ignoring
            // case.
            return (referenceInformation.Key.Id is Guid id && id == package.Key.Id)
                | (referenceInformation.Key.Id2.Equals(package.Key.Id2, StringComparison.InvariantCultureIgnoreCase));
        }

        public async Task<bool> UninstallAll(Installation installation, bool silent)
        {
            // When a lot of packages need to be uninstalled the commandline string can become too large resulting in an error.
            // For this case we use the method "UninstallAll".
            string args = GetUninstallArguments(installation, silent);
            // UninstallAll is public and does not check Supports(UninstallAll) or running
            // processes itself. Callers must make sure the package manager is recent enough.
            args += " --uninstallAll";

            var process = NewPackageManagerProcess(installation.Info, args, silent);

            // RunProcess is blocking, so it is moved onto the thread pool. Only exit code 0 counts
            // as success.
            return await Task.Run(() =>
                            _shellService.RunProcess(process)
                        ).ConfigureAwait(false) == 0;
        }

        private async Task<bool> PreventInstallation(Installation installation, IEnumerable<PackageInfo> packages, List<string> messages)
        {
            if (packages == null)
            {
                throw new ArgumentNullException(nameof(packages));
            }

            // The license provider enabler check comes first and short-circuits, so sandbox
            // messages are not collected when it already blocks.
            var preventInstallationDueToLicenseProviderEnabler = PreventInstallation_LicenseProviderEnabler(packages, installation, messages);

            if (preventInstallationDueToLicenseProviderEnabler)
            {
                return true;
            }

            // Determine if the sandbox forbids the installation of the packages
            if (installation.Info is ISandboxInstallationInfo)
            {
                var deniedPackages = new List<PackageInfo>();

                foreach (var packageInfo in packages)
                {
                    var isSandboxCompliant = await _sandBoxService.PackageIsSandboxCompliant(packageInfo, installation.Info);

                    if (!isSandboxCompliant)
                    {
                        deniedPackages.Add(packageInfo);
                    }
                }

                if (deniedPackages.Any())
                {
                    foreach (var package in deniedPackages)
                    {
                        var packageId = $"{package.DisplayId()} {package.Version}";
                        var message = string.Format(Resources._0_CannotBeInstalledInSandbox, packageId);
                        messages.Add(message);
                    }

                    return true;
                }
            }

            return false;
        }

        private bool PreventInstallation_LicenseProviderEnabler(IEnumerable<PackageInfo> packages, Installation installation,
                                                                List<string> messages)
        {
            // Only the lowest requested enabler version is compared. If any installed enabler is
            // at that version or newer, the request counts as a downgrade or reinstall and is
            // blocked. For example, installed 2.0 with 1.5 and 2.1 requested is blocked because
            // 2.0 >= 1.5.
            PackageInfo oldestLicenseProviderEnablerToBeInstalled = packages
                                        .Where(x => x.Key.PackageKeyEquals(PackageKey_LicenseProviderEnabler))
                                        .MinBy(x => x.Version);

            // no installation of license provider enabler
            if (oldestLicenseProviderEnablerToBeInstalled == null)
            {
                return false;
            }

            // Unlike AnyPackageBreaksReferences, this dereferences installation.AddOns directly,
            // without a null fallback.
            if (installation.AddOns.Any(installed => installed.Package.Key.PackageKeyEquals(PackageKey_LicenseProviderEnabler)
                                                  && installed.Package.Version.IsGreaterOrEqual(oldestLicenseProviderEnablerToBeInstalled.Version)))
            {
                messages.Add(string.Format(Resources.Package_0_CanNotDowngrade, oldestLicenseProviderEnablerToBeInstalled.Name));
                return true;
            }

            return false;
        }

        #region " Install "

        /// <summary>
        /// Installs the specified package(s) to the installation associated with the service.
        /// </summary>
        /// <param name="info">The installation info</param>
        /// <param name="packages">The packages</param>
        /// <param name="silent">True to suppress any UI by the package manager which would require user input</param>
        /// <param name="progress">An <see cref="IProgress{T}"/> instance to which the current installation progress will be reported, or <c>null</c> to not report any installation progress.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> which can be used to cancel an ongoing installation process</param>
        /// <returns><c>True</c> on success or <c>false</c> if installation was cancelled or failed</returns>
        /// <param name="userEnvironmentVariablesFile">Path to user environment configuration file</param>
        private async Task<bool> InstallPackagesInternalAsync(IInstallationInfo info, IEnumerable<PackageInfo> packages, IEnumerable<string> targetProfileNames, bool silent,
                                                              IProgress<IPackageInstallProgress> progress, CancellationToken cancellationToken, string userEnvironmentVariablesFile)
        {
            // After this point cancellation is handled by the package manager through the cancel
            // file, not by this check.
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // Create a new working directory for use with this installation
            string workingDirectory = Path.Combine(IOUtils.TempDirectory, "install-package-" + Path.GetRandomFileName());

            // Get the correct package manager executable to use and construct the basic command line
            string packageManagerFile = silent ? info.PackageManagerCliPath() : info.PackageManagerPath();
            // The selected profile depends on the executable name, because the GUI and CLI package
            // managers may need different profiles.
            string profile = info.SelectProfile(targetProfileNames, Path.GetFileName(packageManagerFile), StartupContext.Install);
            var commandLine = new StringBuilder();
            commandLine.AppendFormat(@" --profile=""{0}""", profile);
            if (info.IsAdditionalFolder())
            {
                commandLine.Append(@" --additionalfolder=""").Append(info.AdditionalRootDirectory.Trim()).Append(@"""");
            }
            commandLine.Append(@" --repositoryRoot=""C:\ProgramData\Roaming\Lanrovel\PlcDesigner4"" --productPathComponent=""PLCDesigner""");

            // Created before the progress and cancel paths are handed to the package manager, so
            // it can write into this directory.
            Directory.CreateDirectory(workingDirectory);
            string progressFile = Path.Combine(workingDirectory, "progress.txt");
            string cancelFile = Path.Combine(workingDirectory, "cancel.txt");

            // Progress, cancellation and reference suppression are only passed to the CLI (silent)
            // package manager. The GUI path does its own reference installation and reports no
            // file progress.
            if (silent)
            {
                // If the caller is interested in the process progress...
                if (progress != null)
                {
                    // Create a temporary file where the package manager writes its progress status to
                    commandLine.AppendFormat(@" --progressFile=""{0}""", progressFile);

                    // Create a file which can be used to receive cancellation requests
                    commandLine.AppendFormat(@" --cancelFile=""{0}""", cancelFile);

                    // The installer only gets xml progress if set
                    commandLine.Append(@" --verbose");
                }

                // Ensure no console window will appear for the PackageManager process
                commandLine.Append(@" --noConsole");

                // Suppress installation of referenced packages and use only the explicitly provided installation packages.
                // Since 3.5.15.9/3.5.16 package dependencies are resolved by the installer instead of the packagemanager
                if (info.ProductId.IsModular) // Moduls only
                {
                    commandLine.Append(@" --supressReferenceInstallation");
                }
            }

            // The variables file is passed only if it exists. A null or missing path is dropped
            // without a message, since File.Exists returns false for null.
            if (File.Exists(userEnvironmentVariablesFile))
            {
                commandLine.Append($" --userVariables=\"{userEnvironmentVariablesFile}\"");
            }

            string commonArgs = commandLine.ToString();

            string packageDirectory;
            // CanInstallAll sets packageDirectory only when it returns true. The sequential branch
            // never uses it.
            if (!CanInstallAll(info, packages, out packageDirectory))
            {
                // 3.5.15.9+: Since the prerequisites (UpdateController) are always installed via Download/Preparation (See setup.xml) and not in targetPackages,
                // the method InstallSequentiallyAsync should never be called with prerequisite packages.
                return await InstallSequentiallyAsync(info, packages, silent, progress, workingDirectory, progressFile, cancelFile, commonArgs, cancellationToken);
            }
            else
            {
                // Each prerequisite group is installed in its own --installAll run, before the
                // remaining packages, so prerequisites are in place first.
                var prerequisiteSplitList = SplitByPrerequisites(packages);
                if (prerequisiteSplitList.Count == 0)
                {
                    return await InstallAllAsync(info, packages, silent, progress, workingDirectory, progressFile, cancelFile, commonArgs, packageDirectory, cancellationToken);
                }

                // The backup folder is a sibling of packageDirectory. This keeps the moves on the
                // same volume, where File.Move renames instead of copying.
                string backupPackageDirectory = Path.Combine(Directory.GetParent(packageDirectory).FullName, Path.GetRandomFileName());

                // The non-prerequisite rest becomes the last group. It may be empty, in which case
                // --installAll runs on a folder whose other packages were all moved out.
                var remainingPackage = packages.Except(prerequisiteSplitList.SelectMany(x => x));
                prerequisiteSplitList.Add(remainingPackage.ToList());

                foreach (var prerequisites in prerequisiteSplitList)
                {
                    // --installAll takes every .package file in the folder. All packages outside
                    // the current group are moved out temporarily, so each run sees only its own
                    // group.
                    var temporaryMovedPackages = packages.Except(prerequisites).Select(package => package.Path);
                    MoveFilesToFolder(temporaryMovedPackages, backupPackageDirectory);

                    var installSuccess = await InstallAllAsync(info, prerequisites, silent, progress, workingDirectory, progressFile, cancelFile, commonArgs, packageDirectory, cancellationToken);

                    // Move temporary moved files back into packageDirectory
                    var backupPackages = Directory.GetFiles(backupPackageDirectory);
                    MoveFilesToFolder(backupPackages, packageDirectory);

                    if (!installSuccess)
                    {
                        return false;
                    }
                }

                if (Directory.Exists(backupPackageDirectory))
                {
                    Directory.Delete(backupPackageDirectory, recursive: true);
                }
                return true;
            }
        }

        private void MoveFilesToFolder(IEnumerable<string> packages, string destinationFolder)
        {
            // Directory.Exists returns false for null, so the null test comes after it. With a
            // null destination the method goes on to Path.Combine.
            if (!Directory.Exists(destinationFolder) && destinationFolder != null)
            {
                Directory.CreateDirectory(destinationFolder);
            }

            foreach (var package in packages)
            {
                var fileName = Path.GetFileName(package);
                File.Move(package, Path.Combine(destinationFolder, fileName));
            }
        }

        /// <summary>
        /// Creates a list of PackageInfo-Lists where the first lists contain a prerequisite package and its dependencies
        /// and the last list contains the rest.
        /// </summary>
        /// <param name="packages">packages to install</param>
        /// <returns></returns>
        private List<List<PackageInfo>> SplitByPrerequisites(IEnumerable<PackageInfo> packages)
        {
            var config = _settingsProvider.GetConfig();
            var remainingPackages = packages;
            List<List<PackageInfo>> splittedPackages = new List<List<PackageInfo>>();

            // Repeats until no prerequisite is left. Each pass removes at least the first
            // prerequisite, so the loop ends unless FilterPrerequisites returns an empty list.
            while (remainingPackages.Any(package => config.IsPrerequisite(package.Key.Id)))
            {
                var filteredPackages = FilterPrerequisites(remainingPackages, config);
                splittedPackages.Add(filteredPackages);
                remainingPackages = remainingPackages.Except(filteredPackages);
            }
            return splittedPackages;
        }

        /// <summary>
        /// Finds the first prerequisite package of the list
        /// and resolves its references and adds them to the list.
        /// </summary>
        /// <param name="packages">list of packages to query</param>
        /// <returns>prerequisite packages and its dependencies</returns>
        private List<PackageInfo> FilterPrerequisites(IEnumerable<PackageInfo> packages, Config config)
        {
            // Any failure, including First finding nothing, yields an empty group.
            // SplitByPrerequisites would then never shrink its remaining set.
            try
            {
                // get the first prerequisite package
                var systemPackage = packages.First(package => config.IsPrerequisite(package.Key.Id));

                var filteredPackages = new List<PackageInfo>();
                filteredPackages.Add(systemPackage);
                // resolve references
                foreach (PackageKey key in ReferencesOfPackage(systemPackage, packages))
                {
                    // Several entries with the same key are all added. A reference that appears
                    // more than once adds its packages again, so the group can contain duplicates.
                    filteredPackages.AddRange(packages.Where(package => package.Key.PackageKeyEquals(key)));
                }

                // Sort filteredPackages by the ReferenceCount Therefore install Package without references (2Packages, 3PackageManifest, 4FileCatalog) first.
                filteredPackages = filteredPackages.OrderBy(package => package.ReferenceCount).ToList();
                return filteredPackages;
            }
            catch
            {
                return new List<PackageInfo>();
            }
        }

        /// <summary>
        /// Gets all references of a package in a list of packages.
        /// </summary>
        /// <param name="package">The package to be queried</param>
        /// <param name="packages">The list of packages in which the references are looked for</param>
        /// <returns>A list of references of the package</returns>
        private static IEnumerable<PackageKey> ReferencesOfPackage(PackageInfo package, IEnumerable<PackageInfo> packages)
        {
            // The list holds direct references first. Transitive ones are appended below without
            // duplicates, so the result is the full closure of references present in packages.
            var fullReferencingList = package.Status.References?.Select(reference => reference.Key).ToList();

            if (package.Status.References != null)
            {
                foreach (var packageReference in package.Status.References)
                {
                    // The recursion has no visited set, so a reference cycle among the packages
                    // would recurse without end.
                    var transitiveReferences = packages.Where(p => p.Key.PackageKeyEquals(packageReference.Key)).SelectMany(referencedPackage => ReferencesOfPackage(referencedPackage, packages));
                    // Add only references which are not covered
                    fullReferencingList?.AddRange(transitiveReferences.Except(fullReferencingList));
                }
            }
            return fullReferencingList ?? new List<PackageKey>();
        }

        private bool CanInstallAll(IInstallationInfo info, IEnumerable<PackageInfo> packages, out string directory)
        {
            directory = null;

            // Should be possible for all Elrevia versions
            if (!Supports(info, PackageManagerFeature.InstallPackages) || !packages.Skip(1).Any())
            {
                return false;
            }

            // Grouped by containing folder, ignoring case, so the same folder written with
            // different casing still counts as one directory.
            var packagesByDirectory = packages.GroupBy(p => Path.GetDirectoryName(p.Path), StringComparer.CurrentCultureIgnoreCase);
            if (packagesByDirectory.Count() != 1)
            {
                // Only installations where all packages reside in a single directory can use the installAll command
                return false;
            }

            var singleDirectoryPackages = packagesByDirectory.Single();

            // Ensure all packages in the folder shall be installed and all packages shall have the same HideInUI value.
            // This ensures we are not installing an unintended package, eg. an intrinsic package that should be hidden from the user.
            // In addition, the HideInUI shall be the same for all packages to avoid dependency issues.
            // This check is based on assumptions which previously led to errors: The package folder may only contain .package files.
            if (singleDirectoryPackages.Count() > 1 &&
                Directory.GetFiles(singleDirectoryPackages.Key, "*.package").Length == singleDirectoryPackages.Count() &&
                HideInUIIsUniform(packages))
            {
                directory = singleDirectoryPackages.Key;
                return true;
            }

            return false;
        }

        private bool HideInUIIsUniform(IEnumerable<PackageInfo> packages)
        {
            if (packages.Any(x => x.HideInUI))
            {
                return packages.ToList().TrueForAll(x => x.HideInUI);
            }
            return true;
        }

        private async Task<bool> InstallAllAsync(IInstallationInfo info, IEnumerable<PackageInfo> packages, bool silent, IProgress<IPackageInstallProgress> progress, string workingDirectory, string progressFile, string cancelFile, string commonArgs, string packageDirectory, CancellationToken cancellationToken)
        {
            const string CertificateFile = "cert.txt";
            try
            {
                _fileSystem.Directory.CreateDirectory(workingDirectory);

                var commandLine = new StringBuilder();
                commandLine.AppendFormat(@" --installAll=""{0}""", packageDirectory);
                commandLine.Append(commonArgs);

                // --hideInUI is only passed when every package is hidden. CanInstallAll already
                // ensures the flag is uniform.
                if (packages.ToList().TrueForAll(p => p.HideInUI))
                {
                    commandLine.Append(@" --hideInUI");
                }
                if (silent)
                {
                    // If package signatures are requested, write them to a file and use supplied argument to use these package signatures. This suppresses a certificate prompt in the packageManager
                    if (packages.Any(p => p.Status.AcceptedPackageSignature != null))
                    {
                        string certificateFile = Path.Combine(workingDirectory, CertificateFile);
                        // All accepted signatures of the batch go into one file. Packages without
                        // a signature contribute nothing.
                        WriteXml(certificateFile, packages.Select(p => p.Status.AcceptedPackageSignature).Where(s => s != null).ToArray());
                        commandLine.Append(@" --acceptedPackageSignatures=""").Append(certificateFile).Append(@"""");
                    }
                }

                string internalCommandLine = commandLine.ToString();

                // Standard output is redirected here, which turns off UseShellExecute in
                // NewPackageManagerProcess.
                var process = NewPackageManagerProcess(info, internalCommandLine, silent, true);
                _shellService.StartProcess(process);

                // ObservePackageManagerProcess reports progress, forwards cancellation and decides
                // success. A false result stops the whole install.
                if (!await _packageEngineService.ObservePackageManagerProcess(process, progress, progressFile, cancelFile, silent, cancellationToken))
                {
                    return false;
                }
            }
            finally
            {
                // The working directory is not needed anymore (note that all input files are read after the process has started)
                if (Directory.Exists(workingDirectory))
                {
                    // Runs even on failure. InstallAllAsync and InstallSequentiallyAsync recreate
                    // the directory each time, because every run deletes it.
                    Directory.Delete(workingDirectory, recursive: true);
                }
            }

            return true;
        }

        /// <summary>
        /// Reports the start of a single sequential install. Error is never set, so it is always
        /// null.
        /// </summary>
        private class PackageInstallationStarted : IPackageInstallProgress
        {
            public PackageInstallationStarted(PackageInstallProgressType type, ProgressData[] progressData)
            {
                ProgressType = type;
                ProgressData = progressData;
            }

            public PackageInstallProgressType ProgressType { get; }
            public ProgressData[] ProgressData { get; }
            public Exception Error { get; }
        }

        private async Task<bool> InstallSequentiallyAsync(IInstallationInfo info, IEnumerable<PackageInfo> packages, bool silent, IProgress<IPackageInstallProgress> progress, string workingDirectory, string progressFile, string cancelFile, string commonArgs, CancellationToken cancellationToken)
        {
            const string CertificateFile = "cert.txt";
            // Since wrong Prerequisites cause errors, install Packages sequentially

            foreach (var package in packages)
            {
                try
                {
                    _fileSystem.Directory.CreateDirectory(workingDirectory);

                    var commandLine = new StringBuilder();
                    commandLine.AppendFormat(@" --install=""{0}""", package.Path);
                    commandLine.Append(commonArgs);

                    // A fresh cert.txt is written per package, because the working directory is
                    // deleted after each package.
                    if (silent && package.Status.AcceptedPackageSignature != null)
                    {
                        string certificateFile = Path.Combine(workingDirectory, CertificateFile);
                        WriteXml(certificateFile, new[] { package.Status.AcceptedPackageSignature });
                        commandLine.Append(@" --acceptedPackageSignatures=""").Append(certificateFile).Append(@"""");
                    }

                    if (package.HideInUI)
                    {
                        commandLine.Append(@" --hideInUI");
                    }

                    string internalCommandLine = commandLine.ToString();

                    // Reported before the process starts, so progress listeners learn which file
                    // is being installed when they cannot see it in the progress file.
                    progress?.Report(new PackageInstallationStarted(PackageInstallProgressType.PackageDownload, new ProgressData[]
                    {
                        new ProgressData(package.Path, 0, 0)
                    }));

                    var process = NewPackageManagerProcess(info, internalCommandLine, silent, true);

                    _shellService.StartProcess(process);

                    // The first failure stops the loop, and later packages are never attempted.
                    if (!await _packageEngineService.ObservePackageManagerProcess(process, progress, progressFile, cancelFile, silent, cancellationToken)) { return false; }
                }
                finally
                {
                    if (Directory.Exists(workingDirectory))
                    {
                        Directory.Delete(workingDirectory, recursive: true);
                    }
                }
            }

            return true;
        }

        #endregion " Install "

        #region " Uninstall "

        private async Task<bool> UninstallPackageInternalAsync(IEnumerable<ArtifactId<PackageKey, SemanticVersion>> packageIds, Installation installation, bool silent, IProgress<IPackageUninstallProgress> progress)
        {
            // Check if the installation is currently running subprocesses.
            if (IsRunning(installation, out _))
            {
                throw new InvalidOperationException(string.Format(Resources.CannotUninstallPackagesWhileProcessesAreRunningInDirectory0, installation.Info.RootDirectory));
            }

            // Newer package managers take all packages in one call. Progress is reported only
            // once, with empty ids and no success value, because the per-package result is
            // unknown.
            if (Supports(installation.Info, PackageManagerFeature.UninstallAll))
            {
                // We cannot track progress of the individual package uninstalls, so we will just state whats going on.
                var progressData = new UninstallProgressData(string.Empty, string.Empty, null, 0, 0);
                progress?.Report(new PackageUninstallProgress(progressData));
                return await UninstallAll(installation, packageIds, silent);
            }

            return await UninstallSequentially(installation, packageIds, silent, progress);
        }

        //3.5.13.20 doesn't support multiple uninstallpackages
        private async Task<bool> UninstallSequentially(Installation installation, IEnumerable<ArtifactId<PackageKey, SemanticVersion>> packageIds, bool silent, IProgress<IPackageUninstallProgress> progress)
        {
            string basicCommandLine = GetUninstallArguments(installation, silent);

            int current = 0;
            int count = packageIds.Count();

            // ToList takes a snapshot, so current and count (from Count above) stay consistent
            // even for a lazy sequence.
            foreach (var artifact in packageIds.ToList())
            {
                current++;

                // The package is addressed as "Guid;version". Id2 is not passed.
                string commandLine = basicCommandLine + $" --uninstall=\"{artifact.Key.Id};{artifact.Version}\"";
                var progressData = new UninstallProgressData(artifact.Version.ToString(), artifact.Key.DisplayId(), null, current, count);
                progress?.Report(new PackageUninstallProgress(progressData));
                var process = NewPackageManagerProcess(installation.Info, commandLine, silent);

                int exitCode = await Task.Run(() =>
                    _shellService.RunProcess(process)
                ).ConfigureAwait(false);

                // Success is reported per package after it runs. A non-zero exit code ends the
                // sequence, so later packages are not uninstalled.
                var progressDataAfterUninstall = new UninstallProgressData(artifact.Version.ToString(), artifact.Key.DisplayId(), exitCode == 0, current, count);
                progress?.Report(new PackageUninstallProgress(progressDataAfterUninstall));
                if (exitCode != 0)
                {
                    return false;
                }
            }
            return true;
        }

        private async Task<bool> UninstallAll(Installation installation, IEnumerable<ArtifactId<PackageKey, SemanticVersion>> packageIds, bool silent)
        {
            // We take 'silent' here to match UninstallPackageInternalAsync for ease of use here,
            // but we are not actually using it because we pass the whole bunch of packageIds to the packagemanager to uninstall,
            // without getting meaningful feedback which package uninstall succeeded or failed.

            // We use the somewhat hidden commandline switch "--uninstall" to directly uninstall all Packages without prompting the user.
            StringBuilder str = new StringBuilder();

            foreach (var id in packageIds)
            {
                // Entries are separated by '|'. The trailing separator is removed below, and an
                // empty packageIds ends up with an empty --uninstall value.
                str.Append($"{id.Key.Id};{id.Version}|");
            }
            string cleanstr = str.ToString().TrimEnd('|');
            string commandLine = GetUninstallArguments(installation, silent);
            commandLine = commandLine + " --uninstall=\"" + cleanstr + "\"";

            var process = NewPackageManagerProcess(installation.Info, commandLine, silent);

            int exitCode = await Task.Run(() =>
                            _shellService.RunProcess(process)
                        ).ConfigureAwait(false);

            return exitCode == 0;
        }

        /// <summary>
        /// Provides the correct arguments prior to an uninstallation
        /// </summary>
        /// <param name="installation"></param>
        /// <returns>The command line arguments used by uninstallation methods</returns>
        /// <exception cref="InvalidOperationException">Throws InvalidOperationException when the installation does not provide Profiles</exception>
        private string GetUninstallArguments(Installation installation, bool silent)
        {
            // Important to prevent wrongly uninstalling references.
            IEnumerable<string> profiles = installation.Info.GetProfiles();
            // An installation without profiles cannot be uninstalled. This check also covers
            // UninstallAll.
            if (!profiles.Any())
            {
                throw new InvalidOperationException(Resources.NoProfilesFound);
            }

            // Uninstall
            string packageManagerFile = silent ? installation.Info.PackageManagerCliPath() : installation.Info.PackageManagerPath();
            string profile = installation.Info.SelectProfile(profiles, Path.GetFileName(packageManagerFile), StartupContext.Uninstall);

            var commandLine = new StringBuilder();
            commandLine.AppendFormat(@" --profile=""{0}""", profile);
            if (installation.Info.IsAdditionalFolder())
            {
                commandLine.Append(@" --additionalfolder=""").Append(installation.Info.AdditionalRootDirectory.Trim()).Append(@"""");
            }

            commandLine.Append(@" --noConsole");
            // References are not resolved or removed by the package manager. The caller must
            // already have checked that no installed add-on depends on what is removed.
            commandLine.Append(@" --supressReferenceInstallation"); // Referential integrity is checked by us before uninstalling a package
            return commandLine.ToString();
        }

        #endregion " Uninstall "

        #region 3rd Party Component Interop
        /// <summary>
        /// This code may only be executed for a uninstalled version of a package! A mix of installation and uninstallation
        /// will lead to a crash because of old versions in <see cref="PackageStorage"/>.
        /// </summary>
        /// <param name="installation"></param>
        /// <param name="installationName"></param>
        /// <returns></returns>
        private async Task<bool> MigrateToAdditionalFolderAsync(Installation installation, string installationName)
        {
            var commandLine = new StringBuilder();
            // Migration
            string profile = installation.Info.SelectProfile(installation.Info.GetProfiles(), Path.GetFileName(installation.Info.PackageManagerCliPath()), StartupContext.MigrateToAdditionalFolder);
            commandLine.AppendFormat(@" --profile=""{0}""", profile);

            // From here on, installation refers to the named additional folder. Its
            // AdditionalRootDirectory becomes the migration target and its paths pick the
            // executable.
            installation = Installation.FromEssentials(installation, installationName);

            commandLine.AppendFormat(@" --migrateToAdditionalFolder=""{0}""", installation.Info.AdditionalRootDirectory.Trim());
            commandLine.Append(@" --noConsole");

            string internalCommandLine = commandLine.ToString();

            // Always started silently through the CLI, because migration offers no user
            // interaction.
            var process = NewPackageManagerProcess(installation.Info, internalCommandLine, true);

            return await Task.Run(() =>
                            _shellService.RunProcess(process)
                        ).ConfigureAwait(false) == 0;
        }

        private async Task<AcceptedPackageSignature[]> GetSignatureVerificationsAsync(IInstallationInfo installation, IEnumerable<PackageSignatureData> signatures)
        {
            // The workflow is the following:
            // - Write a xml file containing a data structure of the signatures and certificates that are to be verified/evaluated
            // - Start the package manager with profile, 'getSignatureVerifications', path to the xml file, and output arguments. Additionally output is suppressed and user interaction is prohibited.
            // - Wait for the process to exit and read the xml file containing the verified signatures and the certificates that have been verified via locally installed certificate authorities.
            // With this mechanism the package manager also provides the target platform, architecture and version numbers,
            // as well as signature verificator version numbers for the installer to maintain.

            string intermediateDir = Path.Combine(IOUtils.TempDirectory, "signature-verification", Path.GetRandomFileName());
            string inputFile = Path.Combine(intermediateDir, "input.xml");
            string outputFile = Path.Combine(intermediateDir, "output.xml");

            var commandLine = new StringBuilder();
            string profile = installation.SelectProfile(installation.GetProfiles(), Path.GetFileName(installation.PackageManagerCliPath()), StartupContext.GetSignatureVerifications);
            commandLine.AppendFormat(@" --profile=""{0}""", profile);
            commandLine.Append(@" --getSignatureVerifications");
            commandLine.AppendFormat(@" --inputSignatures=""{0}""", inputFile);
            commandLine.AppendFormat(@" --result=""{0}""", outputFile);
            commandLine.Append(@" --noConsole");

            string internalCommandLine = commandLine.ToString();

            // Create a new working directory for use with this installation
            _fileSystem.Directory.CreateDirectory(intermediateDir);

            // The input file has to be complete before the process starts, since the package
            // manager reads it at startup.
            WriteXml(inputFile, signatures.ToArray());

            var process = NewPackageManagerProcess(installation, internalCommandLine, true);

            // The exit code is ignored. Success is judged only by whether the output file exists.
            // The intermediate directory is not removed here.
            await Task.Run(() =>
                _shellService.RunProcess(process)
            ).ConfigureAwait(false);

            if (File.Exists(outputFile))
            {
                return ReadXml<AcceptedPackageSignature[]>(outputFile);
            }

            // Null, not an empty array, signals that the package manager wrote no result. The
            // early return above gives an empty array instead.
            return null;
        }
        #endregion 3rd Party Component Interop

        #region Helper Methods
        private static Process NewPackageManagerProcess(IInstallationInfo installation, string arguments, bool silent, bool redirectStandardOutput = false)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = silent ? installation.PackageManagerCliPath() : installation.PackageManagerPath(),
                Arguments = arguments,
                CreateNoWindow = silent,
                WindowStyle = silent ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
                UseShellExecute = !redirectStandardOutput,
                RedirectStandardOutput = redirectStandardOutput,
                WorkingDirectory = Path.Combine(installation.RootDirectory, installation.RelativeCommonPath)
            };
            return new Process { StartInfo = startInfo };
        }

        private static void WriteXml<T>(string filePath, T input)
        {
            // OpenOrCreate does not truncate. Writing over a longer existing file would leave its
            // trailing bytes after the new XML, so this relies on a new path each time.
            using (var fs = new FileStream(filePath, FileMode.OpenOrCreate))
            {
                var serializer = new XmlSerializer(typeof(T));
                serializer.Serialize(fs, input);
                fs.Flush();
            }
        }

        private static T ReadXml<T>(string filePath)
        {
            using (var fs = new FileStream(filePath, FileMode.Open))
            {
                var serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(fs);
            }
        }
        #endregion Helper Methods
    }
}
