/*
 * Checks a setup repository for a newer installer build, downloads it and launches it as a
 * separate setup process, unless self-update is disabled in customization. The calls must run in
 * order: CheckForUpdatesAsync records the channel and the version found, DownloadUpdateAsync
 * fetches that version and locks the file, and StartUpdate launches it. DenyUpdate or Dispose
 * release the lock when the update is not used. State lives in mutable fields, so one instance
 * serves one update flow at a time. Failures while checking and downloading are logged and
 * reported as false or null.
 */
using ELREVIA.Installer.Services.Filesystem;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Default implementation of <see cref="IUpdater"/>.
    /// </summary>
    public sealed class Updater : IUpdater, IDisposable
    {
        private readonly IShellService _shellService;
        private readonly IRegistryService _registryService;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly ILogger _logger;
        private readonly ILockFileService _lockFileService;

        /// <summary>
        /// Read once at construction. When true, no check records a version, so DownloadUpdateAsync
        /// would throw.
        /// </summary>
        private readonly bool _isDisabled;
        /// <summary>
        /// These fields hold the state of the current flow: the channel and version set by the last
        /// check, and the locked setup file from the last download.
        /// </summary>
        private string _updateChannel;
        private ArtifactId<SetupKey, SetupVersion> _updateVersion;
        private string _setupFile;


        /// <summary>
        /// Initializes a new instance of the <see cref="Updater"/> class.
        /// </summary>
        /// <param name="shellService">Service instance to be used</param>
        /// <param name="registryService">Registry service that should be used to determine the currently running version.</param>
        /// <param name="setupRepositoryProvider">Provider that delivers the correct <see cref="ISetupRepository"/> instance for the specified update channel.</param>
        /// <param name="customization">Customization which can influence the update component and set configurable parameters.</param>
        /// <param name="logger">Logger that should be used by this updater instance.</param>
        /// <param name="lockFileService">Service that is used to hold the update files locked until it is explicitly freed (<see cref="IUpdater.DenyUpdate"/>)</param>
        public Updater(IShellService shellService, IRegistryService registryService, ISetupRepositoryProvider setupRepositoryProvider, ICustomization customization, ILogger<Updater> logger, ILockFileService lockFileService)
        {
            _shellService = shellService;
            _registryService = registryService;
            _setupRepositoryProvider = setupRepositoryProvider;
            _logger = logger;
            _lockFileService = lockFileService;
            // When TryGetValue fails, self-update stays enabled.
            _isDisabled = customization.TryGetValue<bool>("Services", "DisableSelfUpdate", out var disable) && disable;
        }

        /// <inheritdoc cref="IUpdater.CheckForUpdatesAsync(string)"/>
        public async Task<bool> CheckForUpdatesAsync(string updateChannel)
        {
            if (_isDisabled)
            {
                return false;
            }

            // A new check clears the version found and the downloaded file, so an earlier download
            // cannot be started after a check that finds nothing.
            _updateChannel = updateChannel ?? throw new ArgumentNullException(nameof(updateChannel));
            _updateVersion = null;
            _setupFile = null;
            try
            {
                var setupRepository = _setupRepositoryProvider[updateChannel];
                // A missing repository or version is only logged; CheckRepositoryForUpdate then
                // returns false for the null argument.
                if (setupRepository is null)
                {
                    _logger.LogWarning("Could not get setup repository for channel '{0}'", updateChannel);
                }

                var currentVersion = _registryService.GetInstallerVersion();
                if (currentVersion is null)
                {
                    _logger.LogWarning("Could not get installer version");
                }

                return await CheckRepositoryForUpdate(setupRepository, currentVersion);
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "Update check failed");
                return false;
            }
        }

        /// <inheritdoc cref="IUpdater.GetUpdateVersion"/>
        public Version GetUpdateVersion()
        {
            try
            {
                // Maps the artifact to a System.Version: the key's generation string becomes
                // Major, followed by patch, hotfix and build. For example, generation "4" with
                // patch 2, hotfix 1 and build 300 gives 4.2.1.300. A non-numeric generation makes
                // int.Parse throw, which yields null.
                return (_updateVersion is null)
                    ? null
                    : new Version(int.Parse(_updateVersion.Key.Generation), _updateVersion.Version.Patch, _updateVersion.Version.Hotfix, _updateVersion.Version.Build);
            }
            catch
            {
                return null;
            }
        }

        /// <inheritdoc cref="IUpdater.DownloadUpdateAsync(IRepositoryProgress, CancellationToken)"/>
        public async Task<string> DownloadUpdateAsync(IRepositoryProgress progress, CancellationToken cancellationToken)
        {
            if (_updateChannel is null || _updateVersion is null)
            {
                throw new InvalidOperationException(string.Format(Properties.Resources.NoUpdateAvailableFindAValidUpdateUsing0Before, nameof(CheckForUpdatesAsync)));
            }

            _setupFile = null;
            try
            {
                var setupRepository = _setupRepositoryProvider[_updateChannel];
                if (setupRepository is null)
                {
                    _logger.LogWarning("Could not get setup repository for channel '{0}'", _updateChannel);
                    return null;
                }

                _setupFile = await GetSetup(setupRepository, progress, cancellationToken).ConfigureAwait(false);
                // A cancelled download still returns null, but the file stays recorded in
                // _setupFile, so DenyUpdate or Dispose release its lock.
                if (!cancellationToken.IsCancellationRequested && File.Exists(_setupFile))
                {
                    return _setupFile;
                }
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "Update download failed");
            }

            return null;
        }

        private async Task<string> GetSetup(ISetupRepository setupRepository, IRepositoryProgress progress, CancellationToken cancellationToken)
        {
            // Asks the provider to fetch the recorded version. The resulting file is locked until
            // StartUpdate, DenyUpdate or Dispose unlocks it, and a path that does not exist gives
            // null.
            var file = await _setupRepositoryProvider.GetSetup(setupRepository, _updateVersion, progress, cancellationToken).ConfigureAwait(false);
            if (File.Exists(file))
            {
                // make sure the file will not be removed by others
                _lockFileService.Lock(file);
                return file;
            }
            return null;
        }

        /// <inheritdoc cref="IUpdater.StartUpdate(CancellationToken)"/>
        public bool StartUpdate(CancellationToken cancellationToken)
        {
            // File.Exists(null) is false, so calling this before a successful download throws
            // here.
            if (!File.Exists(_setupFile))
            {
                throw new InvalidOperationException(string.Format(Properties.Resources.UdpateFileNotFoundDownloadAValidSetupUsing0BeforePath1, nameof(DownloadUpdateAsync), _setupFile));
            }

            try
            {
                string verb = string.Empty;
                // Without elevation, the runas verb makes the shell show a UAC prompt for the
                // setup.
                if (!_shellService.IsElevated())
                {
                    verb = "runas";
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    Verb = verb,
                    UseShellExecute = true,
                    FileName = _setupFile,
                    Arguments = "/v CDSSTART_INSTALLER=1"
                };

                Process process = new Process() { StartInfo = processStartInfo };
                if (!cancellationToken.IsCancellationRequested)
                {
                    return _shellService.StartProcess(process);
                }
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "Failed to start update '{0}'", _setupFile);
            }
            finally
            {
                // The lock is released whether the start happened, failed or was skipped because
                // of cancellation; _setupFile keeps its value.
                _lockFileService.Unlock(_setupFile);
            }

            return false;
        }

        /// <summary>
        /// Releases the lock on the downloaded setup and forgets the file, so StartUpdate throws
        /// until another download succeeds.
        /// </summary>
        public void DenyUpdate()
        {
            if (_setupFile != null)
            {
                _lockFileService.Unlock(_setupFile);
            }
            _setupFile = null;
        }

        private async Task<bool> CheckRepositoryForUpdate(ISetupRepository setupRepository, ArtifactId<SetupKey, SetupVersion> currentVersion)
        {
            // Picks the key with the highest generation among keys that have a fixed product name
            // and the same bitness as the running installer, then the highest version under that
            // key. An update is reported when that generation is newer, or when it is equal and
            // its version compares higher than the current one. For example, with the current
            // generation 4, a repository maximum in generation 4 with a higher version gives true,
            // and one with an equal version gives false.
            if (currentVersion is not null && setupRepository is not null)
            {
                var maxGenerationKey = await setupRepository
                    .EnumerateKeys()
                    .Where(key => key.Product == "Lanrovel PLC Designer Installer" && key.Bit == currentVersion.Key.Bit)
                    .MaxBy(key => key.GenerationAsVersion());

                // MaxBy yields every key tied for the top generation. The first one is taken, and
                // null results when no key matched.
                var potentialNewKey = maxGenerationKey?.FirstOrDefault();
                if (potentialNewKey is not null && potentialNewKey.GenerationAsVersion() >= currentVersion.Key.GenerationAsVersion())
                {
                    var maxVersion = await setupRepository
                        .EnumerateVersions(potentialNewKey)
                        .Select(id => id.Version)
                        .Max(SetupHandler.Bare.VersionComparer);

                    if (maxVersion is not null)
                    {
                        if (potentialNewKey.GenerationAsVersion() > currentVersion.Key.GenerationAsVersion()
                            || SetupHandler.Bare.VersionComparer.Compare(currentVersion.Version, maxVersion) < 0)
                        {
                            // Only a positive result stores the version; otherwise _updateVersion
                            // stays null from the reset in CheckForUpdatesAsync.
                            _updateVersion = new SetupId(potentialNewKey, maxVersion);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Releases the lock on a downloaded setup that is still recorded.
        /// </summary>
        public void Dispose()
        {
            if (_setupFile != null)
            {
                _lockFileService.Unlock(_setupFile);
            }
        }
    }
}
