/*
 * Finds the newest essentials setup in a setup repository and records it in settings, lists newer
 * versions of an add-on package, and forces repository checks for the channels that local
 * installations use. Both lookups first try the provider's browse data and fall back to
 * enumerating the repository directly when that data is null. GetNewestEssentialsVersion saves its
 * result and the current time through SaveMostRecentEssentialsUpdate before returning it.
 * Exceptions in GetNewestEssentialsVersion and TriggerUpdateCheck are swallowed, giving null or
 * doing nothing.
 */
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Update;
using ELREVIA.Installer.Customization;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services.UpdateService
{
    public class UpdateService : IUpdateService
    {
        private readonly IEnumerable<IInstallationProvider> _installationProviders;
        private readonly IInstallationTarget _installationTarget;
        private readonly ISettingsProvider _settingsProvider;
        private readonly ITime _time;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;

        public UpdateService(IEnumerable<IInstallationProvider> providers, IInstallationTarget installationTarget,ISettingsProvider settingsProvider, ITime time, 
            ISetupRepositoryProvider setupRepositoryProvider, IPackageRepositoryProvider packageRepositoryProvider)
        {
            _installationProviders = providers;
            _installationTarget = installationTarget;
            _settingsProvider = settingsProvider;
            _time = time;
            _setupRepositoryProvider = setupRepositoryProvider;
            _packageRepositoryProvider = packageRepositoryProvider;
        }

        /// <summary>
        /// Returns null for a null repository, and also when anything along either path throws,
        /// because the catch below covers the whole lookup.
        /// </summary>
        public async Task<ArtifactId<SetupKey, SetupVersion>?> GetNewestEssentialsVersion(ISetupRepository repository)
        {
            if (repository == null)
                return null;

            try
            {
                var allBrowse = await _setupRepositoryProvider.GetBrowseDataAsync(repository.Name, null, CancellationToken.None);
                if (allBrowse != null)
                {
                    // Keeps only browse entries whose key maps to a product key with the same
                    // product name.
                    var matchingProducts = allBrowse
                        .Where(x => _installationProviders.GetProductKey(x.Key) is { } productKey && x.Key.Product == productKey.ProductName)
                        .ToList();
                    // Prefers entries whose bitness equals the target architecture's numeric
                    // value.
                    var candidates = matchingProducts
                        .Where(x => x.Key.Bit == (int)_installationTarget.GetArchitecture())
                        .ToList();

                    // Only an x64 target falls back to all matching products when none has its
                    // bitness; other architectures keep the empty candidate list.
                    if (!candidates.Any() && _installationTarget.GetArchitecture() == Architecture.x64)
                        candidates = matchingProducts;

                    // Takes the entry with the highest generation, then the highest version inside
                    // that entry's collection.
                    var newest = candidates.MaxBy(key => key.Key.GenerationAsVersion()).Collection.MaxBy(x => x.Version);

                    // Rebuilds a product id from the newest entry's patch, hotfix, build and
                    // annotation so the providers can be asked for a default product.
                    var product = _installationProviders.GetProductKey(newest.Key);
                    var prodVersion = _installationProviders.GetProductVersion(product, newest.Version.Patch, newest.Version.Hotfix, newest.Version.Build, newest.Version.Annotation);
                    var prodId = _installationProviders.GetProductId(product, prodVersion);
                    var defaultProductId = _installationProviders.GetDefaultProduct(prodId);
                    // When the providers name a default product, its setup id is what gets saved
                    // and returned instead of the newest one found.
                    if (defaultProductId != null)
                    {
                        defaultProductId.GetSetupId(out var defaultSetupId);
                        SaveMostRecentEssentialsUpdate(defaultSetupId);
                        return defaultSetupId;
                    }

                    prodId.GetSetupId(out var setupId);
                    SaveMostRecentEssentialsUpdate(setupId);
                    return setupId;
                }

                // Fallback when no browse data is available: the Rx MaxBy yields the list of all
                // keys tied for the highest generation.
                var maxKeys = await repository
                    .EnumerateKeys()
                    .Where(key => _installationProviders.GetProductKey(key) is { } productKey && key.Product == productKey.ProductName)
                    .MaxBy(key => key.GenerationAsVersion());

                // Among tied keys, the one matching the target bitness wins; otherwise the first
                // tied key is used.
                var maxKey = maxKeys?.FirstOrDefault(key => key.Bit == (int)_installationTarget.GetArchitecture())
                    ?? maxKeys?.FirstOrDefault();

                // Again a list of ids tied for the highest version, of which the first is taken.
                var highestVersions = await repository
                    .EnumerateVersions(maxKey)
                    .MaxBy(id => id.Version);

                var highest = highestVersions.FirstOrDefault();

                // Same default-product substitution as on the browse-data path.
                if (_installationProviders.GetDefaultProduct(highest.ToProductId(_installationProviders)) is { } defaultProduct)
                {
                    defaultProduct.GetSetupId(out var defaultSetupId);
                    SaveMostRecentEssentialsUpdate(defaultSetupId);
                    return defaultSetupId;
                }

                SaveMostRecentEssentialsUpdate(highest);
                return highest;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Stores the check time from the injected clock together with a snapshot of the chosen
        /// setup id.
        /// </summary>
        private void SaveMostRecentEssentialsUpdate(ArtifactId<SetupKey, SetupVersion> update) 
        {
            _settingsProvider.UpdateSettings((settings) =>
            {
                settings.LastEssentialsCheck = _time.Now;
                settings.MostRecentUpdate = SetupIdSnapshot.FromId(update);
                return true;
            }, null);
        }

        /// <summary>
        /// Returns null when the provider has no repository by that name; otherwise only versions
        /// strictly greater than baseVersion. For example, with base 1.2.0 and versions 1.1.0,
        /// 1.2.0 and 1.3.0, only 1.3.0 is returned.
        /// </summary>
        public async Task<IEnumerable<ArtifactId<PackageKey, SemanticVersion>>?> SearchForUpdates(PackageKey key,SemanticVersion baseVersion, string packageRepositoryName)
        {
            if (_packageRepositoryProvider[packageRepositoryName] == null)
                return null;

            var browseValues = await _packageRepositoryProvider.GetBrowseDataAsync(packageRepositoryName, null, CancellationToken.None);
            IEnumerable<ArtifactId<PackageKey, SemanticVersion>> updates;
            if (browseValues != null)
            {
                // Only the first browse entry whose key equals the requested key is used; without
                // one the result is empty.
                var browseDataEntry = browseValues.FirstOrDefault(x => x.Key.PackageKeyEquals(key));
                if (browseDataEntry != null)
                {
                    // Each result pairs the browse entry's key with a version; the query is lazy
                    // and re-evaluated on every enumeration.
                    updates = browseDataEntry.Collection.Where(x => x.Version > baseVersion).Select(x => new ArtifactId<PackageKey, SemanticVersion>(browseDataEntry.Key, x.Version));
                }
                else
                {
                    updates = Array.Empty<ArtifactId<PackageKey, SemanticVersion>>();
                }
            }
            else
            {
                // Blocks on the version observable through ToEnumerable and materializes the
                // filtered list.
                updates = _packageRepositoryProvider[packageRepositoryName].EnumerateVersions(key).ToEnumerable().Where(r => r.Version > baseVersion).ToList();
            }


            return updates;
        }

        /// <summary>
        /// Forces an immediate check only of repositories whose channel is set on at least one
        /// local installation; any exception is ignored.
        /// </summary>
        public void TriggerUpdateCheck()
        {
            try
            {
                var local = _installationTarget.GetLocalInstallations(false).ToList();
                // Intersecting with the provider's channels means the indexer below is only used
                // for channels the provider lists, with null channels dropped first.
                var setupChannelsInUse = _setupRepositoryProvider.GetChannels().Intersect(local.Select(i => i.Settings.SetupChannel).Where(c => c != null).Distinct());
                var addOnChannelsInUse = _packageRepositoryProvider.GetChannels().Intersect(local.Select(i => i.Settings.AddOnChannel).Where(c => c != null).Distinct());
                var repositoriesToCheck = setupChannelsInUse.Select(c => _setupRepositoryProvider[c]);
                var addOnRepositoriesToCheck = addOnChannelsInUse.Select(c => _packageRepositoryProvider[c]);

                foreach (var repository in repositoriesToCheck)
                    _setupRepositoryProvider.ForceCheckNow(repository);

                foreach (var repository in addOnRepositoriesToCheck)
                    _packageRepositoryProvider.ForceCheckNow(repository);
            }
            catch (Exception)
            {
            }
        }
    }
}
