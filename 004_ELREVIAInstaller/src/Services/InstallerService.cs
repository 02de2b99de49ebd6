/*
 * Creates local installations and adds add-on packages to them, and finds existing installations
 * whose profiles offer requested types and plugins. Creation picks a setup from a setup channel.
 * It then either runs a fresh setup or adds a named folder to an existing modular installation of
 * the same generation, and afterwards looks the result up again among local installations.
 * Packages are searched in an add-on channel and then installed in one of two ways: in process
 * through the package manager service when silent, or otherwise through a separate GUI process
 * that reads an exported package file. Per-installation channel and update-mode settings are
 * persisted before the new installation is started. Two counters, shared across nested add-on
 * searches, drive the console progress text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Amazon.SimpleNotificationService.Model;
using TorlaRix.Components;
using TorlaRix.PackageEngine;
using ValreFen.GUI.WPF.CliApp;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services.Filesystem;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.ViewModels;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Deployment.Search.Package;
using Deployment.Search.Package.SearchCriteria;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Options;
using AddOnGUI;
using TorlaRix.SetupEngine;
using ELREVIA.Installer.Caching;
using ELREVIA.AuthZipArchive;
using ELREVIA.AuthZipArchive.Verification;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Apart from injected services, the only state kept across calls is the config read at
    /// construction and the two search counters, so every workflow starts from whatever the local
    /// installations and repositories report at call time.
    /// </summary>
    public sealed class InstallerService : IInstallerService
    {
        private readonly Config _config;
        private readonly IShellService _shellService;
        private readonly IInstallationTarget _installationTarget;
        private readonly IPackageManagerService _packageManagerService;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly IInstallationImportExport _importExport;
        private readonly ILogger _logger;
        private readonly ISettingsProvider _settingsProvider;
        private readonly IPlugInCacheService _plugInCacheService;
        private readonly IEnumerable<IInstallationProvider> _installationProviders;
        private readonly ILockFileService _lockFileService;
        /// <summary>
        /// Running position and total for the "finding add-on" console line.
        /// GetNecessaryAddOnsAsync adds each batch size to the total and increments the position,
        /// including inside its nested reference searches. In this class they are only ever
        /// increased, so the values keep accumulating for as long as the instance lives.
        /// </summary>
        private int _necessaryAddOnsCurrent;
        private int _necessaryAddOnsMax;
        /// <summary>
        /// Used as the process file name, together with a working directory set to the folder of
        /// the executing assembly, when packages are installed through the GUI instead of in
        /// process.
        /// </summary>
        private readonly string INSTALLER_GUI_FILE = "ValreFen.GUI.exe";


        public InstallerService(
            IShellService shellService,
            IInstallationTarget installationTarget, 
            IPackageManagerService packageManagerService,
            ISetupRepositoryProvider setupRepositoryProvider,
            IPackageRepositoryProvider addOnRepositoryProvider,
            IInstallationImportExport importExport,
            ILogger<InstallerService> logger,
            ISettingsProvider settingsProvider, 
            IPlugInCacheService plugInCacheService, 
            IEnumerable<IInstallationProvider> installationProviders,
            ILockFileService lockFileService) 
        {
            _shellService = shellService;
            _installationTarget = installationTarget;
            _packageManagerService = packageManagerService;
            _setupRepositoryProvider = setupRepositoryProvider;
            _packageRepositoryProvider = addOnRepositoryProvider;
            _importExport = importExport;
            _logger = logger;
            _settingsProvider = settingsProvider;
            _installationProviders = installationProviders;
            _lockFileService = lockFileService;
            // The config is loaded once here, so every NoInstall exclusion check in this class
            // uses the configuration as it stood when the service was built.
            _config = _settingsProvider.GetConfig();
            _plugInCacheService = plugInCacheService;
        }

        public IEnumerable<IInstallation> GetMatchingInstallations(IEnumerable<GuidAndVersion> typeGuids, IEnumerable<GuidAndVersion> requiredPlugins)
        {
            // Wraps each plain entry with the flag argument set to false, and keeps a null
            // sequence null so that the overload's both-null check still applies.
            return GetMatchingInstallations(typeGuids?.Select(x => new IgnorableGuidAndVersion(x, false)), requiredPlugins?.Select(x => new IgnorableGuidAndVersion(x, false)));
        }

        public IEnumerable<IInstallation> GetMatchingInstallations(
            IEnumerable<IgnorableGuidAndVersion> typeGuids,
            IEnumerable<IgnorableGuidAndVersion> requiredPlugins)
        {
            // With no criteria at all the result is empty rather than every installation, so a
            // caller must give at least one of the two lists.
            if (typeGuids == null && requiredPlugins == null)
                return Enumerable.Empty<IInstallation>();

            var result = new List<(Models.Installation, IInstallation)>();

            // Each installation is tested once per profile file, so an installation with two
            // matching profiles appears twice, each copy carrying a different Profile name.
            foreach (var installation in _installationTarget.GetLocalInstallations())
            {
                foreach (var profileFile in installation.Info.GetProfileFiles())
                {
                    // Any exception while loading a profile, matching it or parsing the
                    // installation drops only that profile, and the scan continues with the next
                    // one.
                    try
                    {
                        if (IsMatchingInstallation(typeGuids, requiredPlugins, installation, profileFile))
                        {
                            var parsedInstallation = (CliInstallation)CliInstallation.ParseInstallation(installation);
                            // The profile name is the file name with its extension removed once
                            // for ".profile" files and twice otherwise. For example,
                            // "Main.profile" gives "Main", and "Main.profile.xml" first becomes
                            // "Main.profile" and then "Main".
                            parsedInstallation.Profile = profileFile.EndsWith(".profile")
                                ? Path.GetFileNameWithoutExtension(profileFile)
                                : Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(profileFile));
                            result.Add((installation, parsedInstallation));
                        }
                    }
                    catch { }
                }
            }

            // Sorting uses the model's ProductId, so matches of the highest product come first.
            // The projection is lazy, but the list has already been filled at this point.
            return result
                .OrderByDescending(i => i.Item1.ProductId)
                .Select(i => i.Item2);
        }

        public Task<bool> CanCreateInstallationAsync(IProductId productId, string channel)
        {
            // The arguments are validated before the async work starts, so a null throws directly
            // to the caller instead of producing a faulted task.
            if (productId == null)
                throw new ArgumentNullException(nameof(productId));
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));

            return CanCreateInstallationInternalAsync(channel, productId);
        }

        public async Task CreateNewSuitableInstallationAsync(NewInstallationParameter parameter)
        {
            // The setup repository is chosen by the channel name. The product to install is the
            // newest generation and version found for the requested architecture and product name.
            var setupRepo = _setupRepositoryProvider[parameter.SetupChannel];

            // Install new setup and create installation
            var productId = (await GetNewestAvailableSetupAsync(setupRepo, parameter.Architecture, parameter.Product)).ToProductId(_installationProviders);

            // A non-empty Types list decides whether the type-based package step runs after the
            // setup is in place.
            var hasPackagesToInstall = parameter.Types.Any();
            var newInstallation = await CreateInstallationInternalAsync(productId, setupRepo, parameter.DestinationFolder,
                parameter.InstallationName, parameter.Silent, hasPackagesToInstall, (int)parameter.Architecture);

            // The update mode is set on the in-memory settings before any packages are installed,
            // because NewestInstallableUpdate reads installation.Settings.UpdateMode when newest
            // compatible versions are requested.
            newInstallation.Settings.UpdateMode = parameter.UpdateMode;

            if (hasPackagesToInstall)
            {
                await InstallRequiredPackagesByTypeAsync(newInstallation, parameter.Types, parameter.AddOnChannel,
                    parameter.Silent, parameter.UseNewestCompatibleVersions, parameter.InstallReferences);
            }

            // Persisted settings are keyed by the installation's Info.Key(). An existing entry
            // keeps its other fields and gets the three channel and mode values, while a missing
            // entry is created with just those three.
            _settingsProvider.UpdateSettings(
                s =>
                {
                    if (s.Installations.TryGetValue(newInstallation.Info.Key(),
                            out var installationSettings))
                    {
                        installationSettings.AddOnChannel = parameter.AddOnChannel;
                        installationSettings.SetupChannel = parameter.SetupChannel;
                        installationSettings.UpdateMode = parameter.UpdateMode;
                    }
                    else
                        s.Installations[newInstallation.Info.Key()] = new InstallationSettings
                        {
                            AddOnChannel = parameter.AddOnChannel,
                            SetupChannel = parameter.SetupChannel,
                            UpdateMode = parameter.UpdateMode
                        };

                    return true;
                }, newInstallation.Info);

            // The installation is started only after packages are installed and settings are
            // saved, using the profile of the new installation and the caller's project path and
            // start arguments.
            await _installationTarget.Start(newInstallation, newInstallation.Profile, parameter.ProjectPath, parameter.StartArgs);
        }

        public async Task CreateFixedInstallationAsync(FixedInstallationParameter parameter)
        {
            var setupRepo = _setupRepositoryProvider[parameter.SetupChannel];

            // Install setup etc. and create installation
            var productId = parameter.ProductId;
            // A null or empty InstallationName leaves the path null, which lets the creation steps
            // choose or default the folder name.
            string installationPath = null;
            if (!string.IsNullOrEmpty(parameter.InstallationName))
            {
                // A fully qualified path is reduced to its file name without the extension, so
                // "D:\Setups\Team.inst" becomes "Team". A relative name is used unchanged.
                installationPath = Path.IsPathFullyQualified(parameter.InstallationName)
                    ? Path.GetFileNameWithoutExtension(parameter.InstallationName)
                    : parameter.InstallationName;
            }

            // CreateInstallationInternalAsync keeps only the setup key of ProductId and replaces
            // its version with the newest one available for that key, so the fixed product decides
            // the key, not necessarily the setup version.
            var newInstallation = await CreateInstallationInternalAsync(productId, setupRepo, parameter.DestinationFolder, installationPath,
                parameter.Silent, true, (int)parameter.Architecture);

            newInstallation.Settings.UpdateMode = parameter.UpdateMode;

            // Plugins are installed first and the explicit Packages list second. Either list may
            // be null, in which case its step is skipped.
            if (parameter.Plugins != null)
            {
                await InstallRequiredPackagesByPluginAsync(newInstallation, parameter.Plugins, parameter.AddOnChannel,
                    parameter.Silent, parameter.UseNewestCompatibleVersions, parameter.InstallReferences);
            }

            if (parameter.Packages != null)
            {
                await CreateFixedInstallation_HandlePackages(newInstallation, parameter);
            }

            // A fixed installation is tied to no channel, so both channels are cleared in the
            // in-memory settings and in the persisted entry below.
            newInstallation.Settings.SetupChannel = "";
            newInstallation.Settings.AddOnChannel = "";

            _settingsProvider.UpdateSettings(s =>
            {
                if (s.Installations.TryGetValue(newInstallation.Info.Key(), out var installationSettings))
                {
                    installationSettings.SetupChannel = "";
                    installationSettings.AddOnChannel = "";
                    installationSettings.UpdateMode = parameter.UpdateMode;
                }
                else
                {
                    s.Installations[newInstallation.Info.Key()] = new InstallationSettings
                    {
                        SetupChannel = "",
                        AddOnChannel = "",
                        UpdateMode = parameter.UpdateMode
                    };
                }

                return true;
            }, newInstallation.Info);

            // Unlike the suitable-installation path, no project path is passed to the start call
            // here.
            await _installationTarget.Start(newInstallation, newInstallation.Profile, null, parameter.StartArgs);
        }

        private async Task CreateFixedInstallation_HandlePackages(Models.Installation newInstallation, FixedInstallationParameter parameter)
        {
            // The plugin cache is created first, possibly with elevation, because the later
            // compatibility checks read it.
            await _plugInCacheService.CreatePlugInCacheWithPrivilegeEscalation(newInstallation.Info);
            // Each requested package becomes a search criterion whose version range has the same
            // lower and upper bound, so only that exact version can match.
            var addonsCriterias = parameter.Packages.Select(package => new PackageSearchCriteria
            {
                Id = package.Key.Id.ToString(),
                VersionRange = new Deployment.Repository.Versioning.VersionRange<SemanticVersion>(
                    package.Version,
                    package.Version,
                    PackageHandler.Bare.VersionComparer
                )
            }).ToList();

            // Passing false for the newest-compatible flag keeps the requested exact versions
            // instead of swapping in updates, while references are still followed when
            // InstallReferences is set.
            var addOns = await GetNecessaryAddOnsAsync(addonsCriterias, parameter.AddOnChannel,
                newInstallation, false, parameter.InstallReferences);

            if (addOns.Any())
            {
                // If any add-on already in the installation shares a package ID with any resolved
                // add-on, the whole resolved list is skipped; otherwise the list is installed.
                if ((newInstallation.AddOns.FirstOrDefault(r => r.Package.PackageIdEquals(addOns.FirstOrDefault(x => x.Package.PackageIdEquals(r.Package))?.Package)) == null))
                {
                    var packageFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

                    // Silent mode installs the resolved add-ons in process. Otherwise the GUI
                    // process receives the caller's original package list through an exported
                    // file.
                    if (parameter.Silent)
                    {
                        await InstallAddOnsAsync(newInstallation.Info, addOns, parameter.AddOnChannel, parameter.Silent);
                    }
                    else
                    {
                        await StartInstallerForPackageInstallation(packageFile, newInstallation, parameter.Packages);
                    }
                }
            }
        }

        /// <summary>
        /// The steps run in order: drop packages that are already installed or excluded by config,
        /// resolve dependencies, fetch add-on metadata, download non-local packages, build the
        /// plugin cache, check installability, then install silently. A failure at each stage is
        /// rethrown with a message naming that stage.
        /// </summary>
        public async Task<bool> InstallPackages(Models.Installation installation, List<PackageInfo> packageInfos, string addOnChannel, CancellationToken cancellationToken)
        {

            // avoid double install
            var packageInfosAfterDoubleCheck = packageInfos.Where(packageToInstall => !installation.AddOns.Any(installed => installed.Package.PackageIdEquals(packageToInstall))).ToList();
            // Exclusion is checked against both key identifiers of each package.
            var packagesToInstall = packageInfosAfterDoubleCheck.Where(x => !_config.NoInstall(x.Key.Id, x.Key.Id2)).ToList();
            var resolvedPackageInfos = new List<PackageInfo>();

            var addOnRepo = _packageRepositoryProvider[addOnChannel];

            // resolve dependencies
            try
            {
                var packageReferenceDictionary = installation.CreatePackageDictionary();
                // Dependencies are resolved against a dictionary built from the installation's
                // current packages. Only a failure is acted on here, and it is wrapped with a
                // leading "Failed to resolve packages." line.
                await _packageRepositoryProvider.ResolveAllDependenciesAsync(addOnRepo, null, packagesToInstall, packageReferenceDictionary, null, cancellationToken, false);
            }
            catch (Exception e)
            {
                throw new RepositoryException(string.Join(Environment.NewLine, new[] { "Failed to resolve packages.", e.Message }), e);
            }


            foreach (var info in packagesToInstall)
            {
                try
                {
                    var addOn = await _packageRepositoryProvider.GetAddOn(addOnRepo, info.Key, info.Version, null, cancellationToken);
                    // A missing add-on throws inside the try block, so it reaches the caller as a
                    // RepositoryException whose message also contains the download-failure text.
                    if (addOn == null)
                    {
                        throw new RepositoryDownloadException(string.Format(Resources.FailedToDownload_0_, info.Name), null);
                    }
                    else
                    {
                        resolvedPackageInfos.Add(new PackageInfo(addOn));
                    }
                }
                catch (Exception e)
                {
                    throw new RepositoryException(string.Join(Environment.NewLine, new[] { "Failed to get information data for " + info.DisplayId() + ".", e.Message }), e);
                }
            }

            // Only packages whose availability is not Local are fetched; each fetched package gets
            // its downloaded path and the Available status.
            var packagesToDownload = resolvedPackageInfos.Where(r => r.Status.Availability != PackageAvailability.Local);

            foreach (var info in packagesToDownload)
            {
                try
                {
                    var packagePath = await _packageRepositoryProvider.GetPackage(addOnRepo, info, null, cancellationToken);
                    info.Path = packagePath;
                    info.Status.Availability = PackageAvailability.Available;
                }
                catch (Exception e)
                {
                    throw new RepositoryException(string.Join(Environment.NewLine, new[] { "Failed to download package " + info.DisplayId() + ".", e.Message }), e);
                }
            }

            var errorMessages = new List<string>();

            try
            {
                // The plugin cache must exist before CanPackagesBeInstalled runs. The two listed
                // failure types are replaced by one generic InvalidOperationException, and any
                // other exception propagates unchanged.
                await _plugInCacheService.CreatePlugInCacheWithPrivilegeEscalation(installation.Info);
            }
            catch (Exception e)
            {
                if (e is LoadingPlugInCacheFailedException or InvalidOperationException)
                {
                    throw new InvalidOperationException("Could not create plugin cache.");
                }

                throw;
            }
            
            // The check receives a callback that always returns the installation's own package
            // manager version. Messages it collects are joined one per line under "Error:".
            if (!await _packageManagerService.CanPackagesBeInstalled(installation, resolvedPackageInfos, errorMessages,
                    _ => Task.FromResult(installation.GetPackageManagerVersion()), true, cancellationToken))
            {
                var sb = new StringBuilder();
                sb.AppendLine("Error:");
                sb.AppendJoin(Environment.NewLine, errorMessages);
                throw new InvalidOperationException(sb.ToString());
            }

            try
            {
                // The final install always runs silently. Any failure becomes an
                // InvalidOperationException that carries the original message text but no inner
                // exception.
                return await _packageManagerService.InstallPackages(installation.Info, resolvedPackageInfos, silent: true, cancellationToken: cancellationToken);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(string.Join(Environment.NewLine,
                    new[] { "Failed to install packages.", e.Message }));
            }
        }


        //GUID: 6ac19a23-cf00-4dc0-a536-18f47f0218d0
        //Min Version: 3.20.0
        //Max Version: 3.28.0
        private bool IsMatchingInstallation(
            IEnumerable<IgnorableGuidAndVersion> typeGuids,
            IEnumerable<IgnorableGuidAndVersion> requiredPlugins,
            Models.Installation installation,
            string profileFile)
        {
            // For an installation whose product generation is 3.28, a type or plugin entry with
            // this GUID and a 3.x version in the accepted minor range counts as a match at once,
            // without reading the profile. For example, an entry at 3.25 returns true, while 3.30
            // falls through to the normal checks.
            var LANROVEL_LES_ADAPTER_PLUGIN_GUID = Guid.Parse("6ac19a23-cf00-4dc0-a536-18f47f0218d0");

            // The inputs are materialised because each one may be enumerated several times below.
            // The caller invokes this once per profile, so the copy is made on every call.
            typeGuids = typeGuids?.ToArray();
            requiredPlugins = requiredPlugins?.ToArray();

            if (installation?.Info?.ProductId?.Generation is { Major: 3, Minor: 28 })
            {
                if (typeGuids != null)
                {
                    var LanrovelLesAdapterPluginAvailible = typeGuids.Any(typeGuid =>
                    {
                        if (typeGuid.Guid.Equals(LANROVEL_LES_ADAPTER_PLUGIN_GUID))
                            if (typeGuid.Version is { Major: 3, Minor: >= 20 and <= 28 })
                                return true;
                        return false;
                    });

                    if (LanrovelLesAdapterPluginAvailible)
                        return true;
                }

                if (requiredPlugins != null)
                {
                    var LanrovelLesAdapterPluginAvailible = requiredPlugins.Any(requiredPlugIn =>
                    {
                        if (requiredPlugIn.Guid.Equals(LANROVEL_LES_ADAPTER_PLUGIN_GUID))
                            if (requiredPlugIn.Version is { Major: 3, Minor: >= 20 and <= 28 })
                                return true;
                        return false;
                    });

                    if (LanrovelLesAdapterPluginAvailible)
                        return true;
                }

            }
            // From here the profile is read from disk, and a failure to load it is swallowed by
            // the caller's catch. With typeGuids null the types check is skipped and counts as
            // passed.
            var profile = TorlaRix.Components.Profile.FromFile(profileFile);
            var result = true;
            if (typeGuids != null)
            {
                var supportedTypes = installation.Info.GetSupportedTypes(profile, _shellService);
                // Every requested type needs a supported type with the same GUID. When the request
                // has an empty version or allows greater-or-equal, any version at or above it
                // matches; otherwise the versions must be equal. For example, a request for 2.1
                // without the flag rejects 2.3, and with the flag accepts it.
                result = typeGuids.All(required => supportedTypes.Any(supported =>
                    required.Guid == supported.Guid &&
                    (required.HasEmptyVersion() || required.AllowGreaterOrEqualVersion
                        ? supported.Version >= required.Version
                        : supported.Version == required.Version)));
            }

            // Plugins are only checked when the types passed, and for plugins any installed
            // version at or above the required one is accepted.
            if (result && requiredPlugins != null)
            {
                var plugins = installation.Info.GetPlugins(profile, _shellService);
                result = requiredPlugins.All(gav =>
                    plugins.Any(p => p.Guid == gav.Guid && p.Version >= gav.Version));
            }

            return result;
        }

        /// <summary>
        /// An existing installation of the same generation allows creation only when it is modular,
        /// since a new folder can then be added to it. Otherwise creation needs the channel's
        /// repository to list at least one version of the setup key and to return metadata for the
        /// newest one. Any exception in that lookup results in false.
        /// </summary>
        private async Task<bool> CanCreateInstallationInternalAsync(string channel, IProductId productId)
        {
            // check if newer installation is installed
            var existingInstallation = _installationTarget.GetLocalInstallations()
                .OrderByDescending(x => x.ProductId)
                .FirstOrDefault(i => i.ProductId.Generation.Equals(productId.Generation));
            if (existingInstallation != null)
            {
                return existingInstallation.ProductId.IsModular;
            }

            if (productId.GetSetupId(out var setupId))
            {
                var setupRepository = _setupRepositoryProvider[channel];
                // check if setup exists in provided repository
                if (setupRepository == null)
                    return false;

                try
                {
                    var setupVersionIds = new List<ArtifactId<SetupKey, SetupVersion>>();
                    // ToEnumerable makes the observable sequence of versions be consumed
                    // synchronously on this thread.
                    foreach (var setupIdItem in setupRepository.EnumerateVersions(setupId.Key).ToEnumerable())
                    {
                        setupVersionIds.Add(setupIdItem);
                    }

                    var newestSetupId = setupVersionIds.OrderByDescending(x => x.Version).FirstOrDefault();
                    if (newestSetupId == null)
                        return false;

                    var setup =
                        await setupRepository.GetMetadataAsync(newestSetupId.Key, newestSetupId.Version);

                    return setup != null;
                }
                catch { }
            }

            return false;
        }

        private async Task<Models.Installation> CreateInstallationInternalAsync(IProductId productId, ISetupRepository setupRepository,
            string destinationFolder, string installationName, bool silent, bool noPackages, int bits)
        {
            productId.GetSetupId(out var requestedSetupId);
            var availableSetupIds = new List<ArtifactId<SetupKey, SetupVersion>>();
            foreach (var availableSetupId in setupRepository.EnumerateVersions(requestedSetupId.Key).ToEnumerable())
            {
                availableSetupIds.Add(availableSetupId);
            }

            // The newest version under the requested setup key wins, whatever version productId
            // carried. With no versions at all, a NotFoundException is thrown.
            var maxId = availableSetupIds.OrderByDescending(x => x.Version).FirstOrDefault();

            if (maxId == null)
                throw new NotFoundException("Setup not available on Deployment server");

            productId = maxId.ToProductId(_installationProviders);
            
            // When the requested bitness differs, the key is rebuilt with the requested Bit while
            // product, generation and version are kept. For example, a 64-bit 3.28 setup requested
            // with bits 32 becomes the same version under a 32-bit key.
            if (bits != productId.Bit)
            {
                if (productId.GetSetupId(out var setupId))
                {
                    setupId = new ArtifactId<SetupKey, SetupVersion>(
                        new SetupKey { Product = setupId.Key.Product, Generation = setupId.Key.Generation, Bit = bits },
                        setupId.Version
                    );
                    productId = setupId.ToProductId(_installationProviders);
                }
            }

            // There are three outcomes. With no installation of that generation, the setup is run.
            // With a modular one, a new named folder is added and its product id is reused. With a
            // non-modular one, creation is refused.
            var existingInstallation = _installationTarget.GetLocalInstallations()
                .OrderByDescending(x => x.ProductId)
                .FirstOrDefault(inst => inst.ProductId.Generation.Equals(productId.Generation));
            if (existingInstallation == null)
            {
                installationName = await CreateAdditionalFolderAndInstallSetup(installationName, productId,
                    setupRepository, destinationFolder, silent, noPackages);
            }
            else if (existingInstallation.ProductId.IsModular)
            {
                productId = existingInstallation.ProductId;
                installationName = await CreateNewInstallationFolder(existingInstallation, installationName);
            }
            else
            {
                throw new InvalidOperationException(Resources.AnInstallationWithTheSameVersionAlreadyExists);
            }

            // The installation is looked up again after the changes. An empty name matches on the
            // product id alone, and more than one match makes SingleOrDefault throw.
            var newInstallation = _installationTarget.GetLocalInstallations().
                SingleOrDefault(inst => inst.ProductId.Equals(productId) &&
                    (string.IsNullOrEmpty(installationName) || inst.Info.Name == installationName));
            if (newInstallation == null)
            {
                throw new OperationCanceledException(string.Format(
                    Resources.TheLocalInstallationWasNotFound012, productId.KeyString,
                    productId.VersionString, installationName));
            }

            return newInstallation;
        }

        private async Task<string> CreateAdditionalFolderAndInstallSetup(string installationName, IProductId productId,
            ISetupRepository setupRepository, string destinationFolder, bool silent, bool noPackages)
        {
            // A blank name becomes "Default" and any other name is trimmed. Non-modular products
            // get a null name, which the caller then uses to look the installation up by product
            // id alone.
            var defaultInstallationFolderName = string.IsNullOrWhiteSpace(installationName) ? "Default" : installationName.Trim();
            installationName = productId.IsModular ? defaultInstallationFolderName : null;

            RepositoryProgress progress = new RepositoryProgress();

            string setupFile = null;
            try
            {
                // The download progress handler writes carriage-return lines, so an empty line is
                // written first to keep them off the previous console output.
                progress.ProgressChanged += OnSetupDownloadProgress;
                Console.WriteLine();

                // A switch to the essentials-only product happens before the setup is fetched, so
                // the downloaded setup already matches the final productId.
                productId = await ConvertToEssentialOnly(productId, noPackages, setupRepository);
                if (productId.GetSetupId(out var setupId))
                {
                    setupFile = await _setupRepositoryProvider.GetSetup(setupRepository, setupId, progress);
                    // The setup file stays locked while it is being installed. The finally block
                    // unlocks it, deletes it and detaches the progress handler, even when the
                    // download or install fails.
                    _lockFileService.Lock(setupFile);
                }

                // A missing setup file and a false install result are both reported as an
                // OperationCanceledException naming the setup key.
                if (setupFile == null ||
                    !await _installationTarget.InstallAsync(setupFile, productId, productId.IsModular,
                        destinationFolder, installationName, silent, noPackages, separateRepositories: false, installServices: true))
                {
                    throw new OperationCanceledException($"The installation of '{setupId.Key.Product} {setupId.Key.Bit} {setupId.Key.Generation}' failed.");
                }
            }
            finally
            {
                _lockFileService.Unlock(setupFile);
                await FileUtils.DeleteFile(setupFile);
                progress.ProgressChanged -= OnSetupDownloadProgress;
            }

            // Migration runs after the finally block, so the setup file is already deleted; a null
            // installation name skips it.
            await MigrateIfNeeded(installationName, productId);

            return installationName;
        }

        internal static void OnSetupDownloadProgress(object sender, RepositoryProgressInfo info)
        {
            // The percentage is Received divided by Total, times 100 and truncated, so 50 of 200
            // bytes prints 25. The leading carriage return rewrites the same line, and the
            // trailing spaces clear leftover digits from a longer earlier value.
            Console.Write($"\rDownload Setup {(int)((double)info.Received / (double)info.Total.Value * 100.0)} %  ");
        }

        private async Task<IProductId> ConvertToEssentialOnly(IProductId productId, bool noPackages, ISetupRepository setupRepository)
        {
            // The product is swapped only when no packages are wanted, the product supports an
            // essentials-only variant and is not one already. The swap also needs the providers to
            // offer a replacement whose setup exists in this same repository; otherwise the
            // product is returned unchanged.
            if (noPackages && productId.SupportsEssentialsOnly() && !productId.IsEssentialsOnly())
            {
                var essentialsOnlyProduct = _installationProviders.GetEssentialsOnly(productId);
                if (essentialsOnlyProduct != null)
                {
                    essentialsOnlyProduct.GetSetupId(out var essentialsSetupId);
                    if (await _setupRepositoryProvider.SetupExists(setupRepository, essentialsSetupId))
                    {
                        productId = essentialsOnlyProduct;
                    }
                }
            }

            return productId;
        }
        
        private async Task MigrateIfNeeded(string installationName, IProductId productId)
        {
            // A blank name means a non-modular product, for which there is nothing to migrate.
            if (string.IsNullOrWhiteSpace(installationName))
                return;

            //Reload installations after setup install to get fresh update for validation condition
            var installation = _installationTarget.GetLocalInstallations().SingleOrDefault(inst => inst.ProductId.Equals(productId));
            // An installation that already has additional folders is left as it is. Only a
            // first-time setup is moved into a folder carrying the given name.
            if (installation == null || installation.GetAdditionalFolders().Any())
                return;

            if (!await _packageManagerService.MigrateToAdditionalFolder(installation, installationName))
            {
                throw new OperationCanceledException(Resources.TheCreationOfTheAdditionalFolderFailed);
            }
        }

        private async Task<string> CreateNewInstallationFolder(Models.Installation existingInstallation, string installationName)
        {
            // When no name is given, the loop tries "Default-1", "Default-2" and so on, and takes
            // the first one with no existing folder under the additional-folders path.
            if (string.IsNullOrEmpty(installationName))
            {
                var iter = 1;
                do
                {
                    // A null or empty string gets transformed to "Default"
                    installationName = $"{"Default"}-{iter++}";
                } while (Directory.Exists(Path.Combine(existingInstallation.Info.AdditionalFoldersPath(), installationName)));
            }
            else
            {
                // A given name is used as it is when its folder is free. Otherwise a counter
                // suffix is added: if "Team" and "Team-1" both exist, the result is "Team-2".
                var iter = 1;
                var originalInstallationName = installationName;
                while (Directory.Exists(Path.Combine(existingInstallation.Info.AdditionalFoldersPath(),
                           installationName)))
                {
                    installationName = $"{originalInstallationName}-{iter++}";
                }
            }

            // The existing installation is moved to the additional-folder layout, here without a
            // name, before the new folder is created in it. A null result from the creation step
            // is treated as a name and version clash.
            if (!await _packageManagerService.MigrateToAdditionalFolder(existingInstallation))
                throw new OperationCanceledException(Resources.FailedToMigrateToInstallationFolder);

            existingInstallation =
                await existingInstallation.CreateInstallationFolder(installationName, _packageManagerService);
            if (existingInstallation == null)
                throw new InvalidOperationException(Resources.AnInstallationWithTheSameNameAndVersionAlreadyExists);

            return installationName;
        }

        /// <summary>
        /// Picks the setup key of the newest generation for the product, "ELREVIA" when none is
        /// given. A 64-bit request also accepts keys of other bit sizes, but an exact bit match is
        /// preferred.
        /// </summary>
        private async Task<SetupId> GetNewestAvailableSetupAsync(ISetupRepository setupRepository, Architecture architecture, string product)
        {
            if (string.IsNullOrEmpty(product))
                product = "ELREVIA";

            // Casting the architecture gives the bitness compared against setup keys. A 64 request
            // accepts keys of every bitness in both filters below.
            var bits = (int)architecture;

            // first try to find provided setup
            var maxGeneration = await setupRepository.EnumerateKeys().Where(key =>
            {
                var productKey = _installationProviders.GetProductKey(key);

                if (productKey is null)
                    return false;

                return (key.Bit == bits || bits == 64) && product == productKey.ProductName;
            })
            .Max(key => key.GenerationAsVersion());

            // The second pass keeps only keys at that maximum generation. In the example only
            // 3.28/32 remains, so the exact-bit preference below finds nothing and falls back to
            // the 32-bit key.
            var matchingSetupKeys = await setupRepository.EnumerateKeys().Where(key =>
            {
                var productKey = _installationProviders.GetProductKey(key);

                if (productKey is null)
                    return false;

                if (key.Bit == bits || bits == 64)
                {
                    if (product == productKey.ProductName)
                    {
                        return key.GenerationAsVersion() == maxGeneration;
                    }
                }

                return false;
            }).ToList();

            var key = matchingSetupKeys.FirstOrDefault(k => k.Bit == bits) ?? matchingSetupKeys.FirstOrDefault();

            if (key == null)
                throw new KeyNotFoundException(Resources.NoSuitableSetupFound);

            // The version is the highest one under the chosen key according to the setup version
            // comparer.
            var version = await setupRepository.EnumerateVersions(key).Max(id => id.Version, SetupHandler.Bare.VersionComparer).SingleAsync();

            return new SetupId(key, version);
        }

        private async Task InstallRequiredPackagesByTypeAsync(Models.Installation installation, IEnumerable<GuidAndVersion> types,
            string channel, bool silent, bool useNewestCompatibleVersion, bool installReferences)
        {
            // At least one profile is required, and only the first profile file decides which
            // types the installation already supports.
            if (!installation.Info.GetProfileFiles().Any())
            {
                throw new OperationCanceledException(string.Format(Resources.TheLocalInstallationDoesNotContainAnyValidProfiles01,
                    installation.ProductId, installation.Info.Name));
            }

            Console.Write("\rFiltering packages...");
            var supportedTypes = installation.Info.GetSupportedTypes(
                TorlaRix.Components.Profile.FromFile(installation.Info.GetProfileFiles().First()),
                _shellService);

            var installationTypeGuids = supportedTypes.Select(x => x.Guid).ToArray();

            // A type counts as missing only when its GUID is absent. A requested 2.0 of a type the
            // installation already has at 1.0 is not searched for.
            var missingTypes = types.Where(type => !installationTypeGuids.Contains(type.Guid));

            var installerVersion = installation.GetPackageManagerVersion();

            var searchCriterias = missingTypes.Select(gav => gav.ToTypeSearchCriteria(installerVersion));

            await InstallRequiredPackagesAsync(installation, searchCriterias, channel, silent, useNewestCompatibleVersion, installReferences);
        }

        private async Task InstallRequiredPackagesByPluginAsync(Models.Installation installation, IEnumerable<GuidAndVersion> plugins,
            string channel, bool silent, bool useNewestCompatibleVersion, bool installReferences)
        {
            if (!installation.Info.GetProfileFiles().Any())
            {
                throw new OperationCanceledException(string.Format(Resources.TheLocalInstallationDoesNotContainAnyValidProfiles01,
                    installation.ProductId, installation.Info.Name));
            }

            Console.Write("\rFiltering packages...");
            var installationPlugins = installation.Info.GetPlugins(
                TorlaRix.Components.Profile.FromFile(installation.Info.GetProfileFiles().First()),
                _shellService).ToArray();

            // A plugin is missing when no installed plugin has the same GUID at the requested
            // version or higher, and when the config does not exclude its GUID.
            var missingPlugins = plugins.Where(plugin =>
                !installationPlugins.Any(p => p.Guid == plugin.Guid && p.Version >= plugin.Version) &&
                !_config.NoInstall(plugin.Guid)).ToArray();

            SemanticVersion installerVersion = null;
            var searchCriterias = missingPlugins.Select(GaV => GaV.ToPluginSearchCriteria(installerVersion));

            await InstallRequiredPackagesAsync(installation, searchCriterias, channel, silent, useNewestCompatibleVersion, installReferences);
        }

        private async Task InstallRequiredPackagesAsync(Models.Installation installation, IEnumerable<PackageSearchCriteria> searchCriterias,
            string channel, bool silent, bool useNewestCompatibleVersion, bool installReferences)
        {
            // This temporary path receives the exported package list for the GUI path only. The
            // finally block deletes it if it exists, whichever path ran.
            var packageFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            try
            {
                var neededAddons = (await GetNecessaryAddOnsAsync(searchCriterias, channel, installation, useNewestCompatibleVersion, installReferences)).ToList();



                // In newest-compatible mode, every add-on already installed is also checked for an
                // installable update, and any update found is added to the list.
                if (useNewestCompatibleVersion)
                {
                    var repo = _packageRepositoryProvider[channel];
                    // Get browse data in advance, because task is cached and do not need to be requested for every addon inside foreach
                    var browseData = await _packageRepositoryProvider.GetBrowseDataAsync(channel);
                    foreach (var addOn in installation.AddOns)
                    {
                        var updated = await NewestInstallableUpdate(repo, addOn.Package, installation, browseData);

                        if (updated != null)
                        {
                            neededAddons.Add(updated);
                        }
                    }
                }

                // Silent mode always calls the in-process install, which handles an empty list by
                // installing nothing. The non-silent path launches the GUI only when there is
                // something to install.
                if (silent)
                {
                    await InstallAddOnsAsync(installation.Info, neededAddons, channel, silent);
                }
                else if (neededAddons.Any())
                {
                    var exitCode = await StartInstallerForPackageInstallation(packageFile, installation,
                        neededAddons.Select(a => new PackageInfo(a)));

                    // A non-zero exit code from the GUI process is turned into an
                    // OperationCanceledException carrying that code.
                    if (exitCode != 0)
                    {
                        throw new OperationCanceledException(string.Format(
                            Resources.TheAddOnInstallationFailedExitCode0, exitCode));
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure is logged here and then rethrown unchanged, so callers still see
                // the original exception type.
                _logger.LogError(e, "Failed to install packages");
                throw;
            }
            finally
            {
                if (File.Exists(packageFile))
                    File.Delete(packageFile);
            }
        }

        private Task<int> StartInstallerForPackageInstallation(string packageFile, Models.Installation installation,
            IEnumerable<PackageInfo> packages)
        {
            // The GUI process learns what to install only from this exported file, whose path is
            // passed in the arguments together with the installation's additional root directory.
            _importExport.ExportInstallationConfiguration(installation.ProductId, packages, packageFile);

            var verb = string.Empty;
            // When not running elevated, the "runas" shell verb asks the operating system to start
            // the GUI with elevation, which is why UseShellExecute is set.
            if (!_shellService.IsElevated())
            {
                verb = "runas";
            }

            var startInfo = new ProcessStartInfo
            {
                UseShellExecute = true,
                FileName = INSTALLER_GUI_FILE,
                Arguments = $" --installPackages --location=\"{installation.Info.AdditionalRootDirectory}\" --packageFile=\"{packageFile}\"",
                Verb = verb,
                WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
            };

            var p = new Process {StartInfo = startInfo};
            // The process runs before this method returns; the returned task only wraps the value
            // from RunProcess, already completed.
            return Task.FromResult(_shellService.RunProcess(p));
        }

        

        private async Task<IEnumerable<AddOn>> GetNecessaryAddOnsAsync(IEnumerable<PackageSearchCriteria> searchCriterias,
            string channel, Models.Installation installation, bool useNewestCompatibleVersion, bool installReferences)
        {
            var foundPackages = new HashSet<string>();
            var result = new List<AddOn>();

            // Get browse data in advance, as we would use nearly same browse informations for each package
            var browseData = await _packageRepositoryProvider.GetBrowseDataAsync(channel);
            var notFulfilledSearchCriterias = new List<PackageSearchCriteria>();

            // With nested calls the total grows mid-run. Three criteria whose first has two
            // references print 1 of 3, then 2 of 5 and 3 of 5 for the references, then 4 of 5 and
            // 5 of 5.
            _necessaryAddOnsMax += searchCriterias.Count();
            foreach (var searchCriteria in searchCriterias)
            {
                Console.Write($"\r{Resources.FindingAddOn_0_of_1_Dots}", ++_necessaryAddOnsCurrent, _necessaryAddOnsMax);
                // MaxBy keeps only the search results that share the highest version, so older
                // versions matching the criterion are never considered.
                var searchResults = await _packageRepositoryProvider
                    .Search(channel, searchCriteria).MaxBy(id => id.Version, PackageHandler.Bare.VersionComparer);

                if (!searchResults.Any())
                {
                    // A criterion with no results does not stop the search. It is collected and
                    // reported afterwards in a single warning.
                    notFulfilledSearchCriterias.Add(searchCriteria);
                    continue;
                }

                var innerResult = await IterateSearchResults(searchResults, useNewestCompatibleVersion, foundPackages, installation, browseData, channel, installReferences);

                // Results are merged by package ID, and the first entry found for an ID is kept,
                // including entries coming from nested reference searches.
                foreach (var item in innerResult
                    .Where(item => item != null && !result.Any(r => r.Package.PackageIdEquals(item.Package))))
                {
                    result.Add(item);
                }



            }

            if (notFulfilledSearchCriterias.Any())
            {
                var logMessageBuilder = new StringBuilder();
                logMessageBuilder.AppendLine($"Failed to get packages for search criterias in channel '{channel}'.");
                logMessageBuilder.AppendLine($"The packages will be missing in the installation '{installation.Info.AdditionalRootDirectory}'");

                foreach (var searchCriteria in notFulfilledSearchCriterias)
                {
                    logMessageBuilder.AppendLine();
                    logMessageBuilder.AppendLine("Search criteria:");

                    var dictionary = new Dictionary<string, string>();
                    // Each unmatched criterion is written out as its serialized key and value
                    // pairs, so the warning shows exactly what was searched for.
                    searchCriteria.SerializeToDictionary(dictionary, PackageHandler.Bare);

                    foreach (var criteria in dictionary)
                    {
                        logMessageBuilder.AppendLine($"{criteria.Key} : {criteria.Value}");
                    }
                }

                _logger.LogWarning(logMessageBuilder.ToString());
            }

            Console.Write("\r");
            // The null filter removes the null entries added when no installable update was found
            // in newest-compatible mode.
            return result.Distinct().Where(r => r != null);
        }

        private async Task<List<AddOn>> IterateSearchResults(IList<ArtifactId<PackageKey, SemanticVersion>> searchResults, bool useNewestCompatibleVersion,
            HashSet<string> foundPackages, Models.Installation installation, List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> browseData, string channel, bool installReferences)
        {
            var repo = _packageRepositoryProvider[channel];
            var result = new List<AddOn>();

            // Excluded packages are skipped. The HashId set is shared by every criterion in one
            // GetNecessaryAddOnsAsync call, so a package returned by two criteria is handled once.
            foreach (var foundPackage in searchResults.Where(r => !_config.NoInstall(r.Key.Id, r.Key.Id2)))
            {
                AddOn foundAddOn;

                var hashId = foundPackage.Key.HashId();
                if (foundPackages.Contains(hashId))
                    continue;

                foundPackages.Add(hashId);

                // In newest-compatible mode the result is the newest installable update or null,
                // and references are not followed on this path.
                if (useNewestCompatibleVersion)
                {
                    var updatedAddOn = await NewestInstallableUpdate(repo, foundPackage, installation, browseData);

                    result.Add(updatedAddOn);
                }
                else
                {
                    foundAddOn = await _packageRepositoryProvider.GetAddOn(repo, foundPackage.Key, foundPackage.Version);
                    IEnumerable<PackageSearchCriteria> referenceCriterias = new List<PackageSearchCriteria>();
                    if (installReferences)
                    {
                        referenceCriterias = GetReferencesSearchCriteria(foundAddOn);
                    }

                    // A fetched add-on is added unless an entry with the same key and version is
                    // already present. Its references are then searched through a nested
                    // GetNecessaryAddOnsAsync call.
                    if (!result.Any(r => r.Package.Key.PackageKeyEquals(foundAddOn.Package.Key) &&
                                         r.Package.Version.PackageVersionEquals(foundAddOn.Package.Version)))
                        result.Add(foundAddOn);

                    if (referenceCriterias.Any())
                    {
                        var referencedPackages = await GetNecessaryAddOnsAsync(referenceCriterias, channel, installation, useNewestCompatibleVersion, installReferences);
                        
                        // Referenced results are made distinct by key here; duplicates against
                        // add-ons already collected are dropped later by the ID check in the
                        // caller.
                        result.AddRange(referencedPackages.DistinctBy(r => r.Package.Key));
                    }
                }
            }

            return result;
        }

        private IEnumerable<PackageSearchCriteria> GetReferencesSearchCriteria(AddOn addon)
        {
            if (addon.References == null)
                return new List<PackageSearchCriteria>();

            var searchCriterias = new List<PackageSearchCriteria>();
            foreach (var reference in addon.References)
            {
                // The reference is searched by Id, or by Id2 when Id's string form is empty, with
                // the reference's minimum and maximum versions as the range.
                var referenceProduct = string.IsNullOrEmpty(reference.Key.Id.ToString()) ? reference.Key.Id2 : reference.Key.Id.ToString();
                var keyCriteria = new PackageSearchCriteria
                {
                    Id = referenceProduct,
                    VersionRange = new Deployment.Repository.Versioning.VersionRange<SemanticVersion>(
                        reference.MinimumVersion, reference.MaximumVersion,
                        PackageHandler.Bare.VersionComparer)
                };

                searchCriterias.Add(keyCriteria);
            }

            return searchCriterias;
        }

        private async Task<AddOn> NewestInstallableUpdate(IPackageRepository packageRepository, ArtifactId<PackageKey, SemanticVersion> package, Models.Installation installation, List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> browseData)
        {
            // Candidate versions come from the installation's update mode and the preloaded browse
            // data. They are tried from highest to lowest, and the first one whose add-on exists
            // and passes both checks is returned.
            var updates = await _packageRepositoryProvider
                .FindNewestCompatibleUpdates(packageRepository, package, installation.Settings.UpdateMode, browseData);
            foreach (var updateVersion in updates
                         .OrderByDescending(x => x))
            {
                var foundUpdatedAddOn = await _packageRepositoryProvider.GetAddOn(packageRepository, package.Key, updateVersion);

                if (foundUpdatedAddOn != null)
                {
                    var packages = new List<PackageInfo> { new PackageInfo(foundUpdatedAddOn) };
                    var availablePackageManagerVersion = installation.GetPackageManagerVersion();
                    Func<bool, Task<SemanticVersion>> getPackageManagerVersion = _ => Task.FromResult(availablePackageManagerVersion);

                    // Both checks run against only this single package, with a package manager
                    // version taken from the installation. Their error lists are thrown away,
                    // since only the result decides.
                    var packageManagerIsOk = await installation.Info.CheckPackageManager(packages, getPackageManagerVersion,
                        new List<string>(), true);
                    var packagesAreInstallable = await installation.Info.CheckPackageInstallation(packages,
                        new List<string>(), _packageRepositoryProvider, installation.Settings.AddOnChannel, _plugInCacheService, CancellationToken.None);

                    if (packageManagerIsOk && packagesAreInstallable)
                    {
                        return foundUpdatedAddOn;
                    }
                }
            }

            return null;
        }

        private async Task InstallAddOnsAsync(IInstallationInfo installation, IEnumerable<AddOn> addOns, string channel, bool silent)
        {
            var repo = _packageRepositoryProvider[channel];

            var currentAddOn = 1;
            // The total counts every add-on passed in, while the position below advances only for
            // add-ons that pass the exclusion filter.
            var totalAddOns = addOns.Count();

            var progress = new RepositoryProgress(info =>
            {
                // The percentage is for the current download: add-on 2 of 4 with 30 of 120 bytes
                // received prints 25.
                Console.Write("\r" + string.Format(Resources.DownloadingAddOn_0_of_1_2_Percent,
                    currentAddOn, totalAddOns, (int)((double)info.Received / (double)info.Total.Value * 100.0)));
            }, null);

            var packages = new List<PackageInfo>();
            foreach (var addOn in addOns.Where(r => !_config.NoInstall(r.Package.Key.Id, r.Package.Key.Id2)))
            {
                var key = new PackageKey { Id = addOn.Package.Key.Id, Id2 = addOn.Package.Key.Id2 };
                // SingleAsync requires exactly one listed version that equals the add-on's
                // version; none or several make the lookup throw.
                var foundAddOn = await repo.EnumerateVersions(key)
                    .SingleAsync(id => id.Version.PackageVersionEquals(addOn.Package.Version));

                var packagePath = await _packageRepositoryProvider.GetPackage(repo, foundAddOn, progress);
                currentAddOn++;
                // Each entry records its downloaded path and is marked Available, which the
                // availability check below relies on.
                packages.Add(new PackageInfo(addOn) { Path = packagePath, Status = { Availability = PackageAvailability.Available } });
            }

            if (packages.Count > 0)
            {
                var errorMessages = new List<string>();

                // Three checks run in order: availability, package manager version and
                // installability. The first one to fail throws with all messages collected so far,
                // and nothing is installed.
                if (!InstallationCompatibilityChecks.CheckPackageAvailability(packages, errorMessages))
                    throw new OperationCanceledException(string.Format(
                        Resources.AddOnsCannotBeInstalled_0, Environment.NewLine + string.Join(Environment.NewLine, errorMessages)));
                if (!await InstallationCompatibilityChecks.CheckPackageManager(installation, packages, _ => Task.FromResult(installation.GetPackageManagerVersion()), errorMessages, false))
                    throw new OperationCanceledException(string.Format(
                        Resources.AddOnsCannotBeInstalled_0, Environment.NewLine + string.Join(Environment.NewLine, errorMessages)));
                if (!await InstallationCompatibilityChecks.CheckPackageInstallation(installation, packages, errorMessages, _packageRepositoryProvider, channel, _plugInCacheService, CancellationToken.None))
                    throw new OperationCanceledException(string.Format(
                        Resources.AddOnsCannotBeInstalled_0, Environment.NewLine + string.Join(Environment.NewLine, errorMessages)));

                Console.Write("\r" + string.Format(Resources.Installing_0_AddOns, packages.Count));

                var currentPackageName = "";
                // Progress reports are matched to a package when the first report's name contains
                // that package's path, ignoring case. The matched file name is shown and kept for
                // the failure message.
                var installProgress = new Progress<IPackageInstallProgress>(p =>
                {
                    ProgressData data = p.ProgressData.FirstOrDefault();

                    if (string.IsNullOrWhiteSpace(data?.Name)) return;

                    PackageInfo currentPackageInfo =
                        packages.FirstOrDefault(pi => File.Exists(pi.Path) && data.Name.Contains(pi.Path, StringComparison.CurrentCultureIgnoreCase));

                    if (currentPackageInfo is null) return;

                    currentPackageName = Path.GetFileNameWithoutExtension(currentPackageInfo.Path);

                    Console.Write("\r" + string.Format(Resources.InstallingAddOn_0_of_1_2, packages.IndexOf(currentPackageInfo) + 1, packages.Count, currentPackageName));
                });

                var filePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                // The user environment variables are written to a temporary file whose path is
                // handed to the package manager. The file is deleted afterwards, and errors during
                // deletion are ignored.
                UserEnvironmentVariables.SerializeUserEnvironmentVariables(filePath);

                try
                {
                    var result = await _packageManagerService.InstallPackages(installation, packages, silent: silent, progress: installProgress, userEnvironmentVariablePath: filePath);

                    // A false result throws an OperationCanceledException naming the last package
                    // seen in progress, or an empty name if none was matched.
                    if (!result) throw new OperationCanceledException(string.Format(
                        Resources.AddOnInstallationFailed_0, currentPackageName));
                }
                finally
                {
                    if (File.Exists(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            Console.Write("\r");
        }
    }
}
