/*
 * Keeps loaded plug-in caches per additional root directory and reloads one only when either cache
 * file's write time differs from the time recorded at load. Reads try a lock-free check first and
 * otherwise check again under a single-slot semaphore, so only one load runs at a time. It can
 * also run the installation's command-line tool to rebuild a cache, falling back to that rebuild
 * when loading fails.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Utilities.Shell;
using System.Threading;

namespace ELREVIA.Installer.Services.PlugInCacheService
{
    using PlugInCache = TorlaRix.PlugInCache;

    public class PlugInCacheService : IPlugInCacheService
    {
        readonly IShellService _shellService;

        readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Key is AdditionalRootDirectory; the value holds the essentials cache write time, the
        /// additional cache write time (both UTC) and the loaded cache.
        /// </summary>
        readonly ConcurrentDictionary<string, Tuple<DateTime, DateTime, PlugInCache>> _dict = new ConcurrentDictionary<string, Tuple<DateTime, DateTime, PlugInCache>>();

        public PlugInCacheService(IShellService shellService)
        {
            _shellService = shellService;
        }

        public async Task<PlugInCache> GetPlugInCache(IInstallationInfo installationInfo)
        {
            if (CacheCanBeUsed(installationInfo))
            {
                return _dict[installationInfo.AdditionalRootDirectory]?.Item3;
            }

            await _semaphore.WaitAsync();
            // Second check after acquiring the semaphore: another caller may have loaded the cache
            // while this one waited, so the load is skipped.
            if (CacheCanBeUsed(installationInfo))
            {
                _semaphore.Release();
                return _dict[installationInfo.AdditionalRootDirectory]?.Item3;
            }
            try
            {
                LoadPlugInCache(installationInfo);
            }
            catch
            {
                // Released before rethrowing so a failed load does not leave the semaphore held
                // and block later callers.
                _semaphore.Release();
                throw;
            }
            _semaphore.Release();

            return _dict[installationInfo.AdditionalRootDirectory]?.Item3;
        }

        public bool CreatePlugInCache(IInstallationInfo installationInfo, bool runAsAdmin)
        {
            if (!File.Exists(installationInfo.IPMCLIPath()))
            {
                return false;
            }
            string verb = string.Empty;
            // The runas verb is used only when the process is not already elevated and elevation
            // was asked for.
            if (!_shellService.IsElevated() && runAsAdmin)
            {
                verb = "runas";
            }
            // An additional folder is rebuilt with -af and its quoted directory; otherwise the
            // tool runs with -rebuild.
            var processStartInfo = new ProcessStartInfo
            {
                FileName = installationInfo.IPMCLIPath(),
                Arguments = installationInfo.IsAdditionalFolder() ? @" -af:""" + installationInfo.AdditionalRootDirectory + @"""" : @"  -rebuild",
                CreateNoWindow = true,
                UseShellExecute = true,
                Verb = verb,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            try
            {
                var exitCode = _shellService.RunProcess(new Process { StartInfo = processStartInfo });
                var isPlugInCacheCreated = exitCode == ShellServiceResult.ExitCode.Success;
                if (isPlugInCacheCreated)
                {
                    // On success the fresh cache is loaded into the dictionary directly, without
                    // taking the semaphore.
                    LoadPlugInCache(installationInfo);
                }

                return isPlugInCacheCreated;
            }
            catch (Win32Exception)
            {
                // A Win32Exception from running the process is reported as a failed rebuild
                // instead of being thrown.
                return false;
            }
        }

        public async Task<bool> CreatePlugInCacheWithPrivilegeEscalation(IInstallationInfo info)
        {
            try
            {
                await GetPlugInCache(info);
            }
            catch (LoadingPlugInCacheFailedException)
            {
                // Only a failed load triggers a rebuild; other exceptions propagate. A plain
                // rebuild is tried first; if it fails and the process is not elevated the call
                // throws, otherwise it runs again with runAsAdmin set.
                if (!CreatePlugInCache(info, false))
                {
                    if (!_shellService.IsElevated())
                    {
                        throw new InvalidOperationException(Resources.Error_ElevatedPermissionRequiredPackageInstallation);
                    }
                    CreatePlugInCache(info, true);
                }
            }

            // Reached whenever nothing was thrown, including when the load succeeded with no
            // rebuild.
            return true;
        }

        public void ReleaseSemaphore()
        {
            // Releases only when the slot is taken (count 0); releasing a free slot would exceed
            // the maximum of one and throw.
            if (_semaphore.CurrentCount==0)
            {
                _semaphore.Release();
            }
        }

        public void Reset(IInstallationInfo installationInfo)
        {
            if (_dict.ContainsKey(installationInfo.AdditionalRootDirectory))
            {
                // A null cache with minimum times makes CacheCanBeUsed fail for this key, forcing
                // the next GetPlugInCache to reload; unknown keys are left alone.
                _dict[installationInfo.AdditionalRootDirectory] = new Tuple<DateTime, DateTime, PlugInCache>(DateTime.MinValue, DateTime.MinValue, null);
            }
        }

        private void LoadPlugInCache(IInstallationInfo installationInfo)
        {
            PlugInCache loadedPlugInCache = installationInfo.LoadPluginCache(_shellService);
            var essentialsPlugInCache = installationInfo.CalculatePlugInCacheFile(installationInfo.RootDirectory);
            // Write times are read after the load and are what later calls compare against to spot
            // a changed file.
            var essentialsPlugInCacheModificationTime = File.GetLastWriteTimeUtc(essentialsPlugInCache);
            var additionalPlugInCache = installationInfo.CalculatePlugInCacheFile(installationInfo.AdditionalRootDirectory);
            var additionalPlugInCacheModificationTime = File.GetLastWriteTimeUtc(additionalPlugInCache);
            _dict[installationInfo.AdditionalRootDirectory] = new Tuple<DateTime, DateTime, PlugInCache>(essentialsPlugInCacheModificationTime, additionalPlugInCacheModificationTime, loadedPlugInCache);
        }

        private bool CacheCanBeUsed(IInstallationInfo installationInfo)
        {
            // Usable only when an entry exists, holds a cache, and both cache files still have
            // their recorded write times.
            return _dict.ContainsKey(installationInfo.AdditionalRootDirectory) &&
                    _dict[installationInfo.AdditionalRootDirectory].Item3 != null &&
                    HasSameModificationTime(installationInfo, installationInfo.CalculatePlugInCacheFile(installationInfo.RootDirectory), installationInfo.CalculatePlugInCacheFile(installationInfo.AdditionalRootDirectory));
        }

        private bool HasSameModificationTime(IInstallationInfo installationInfo, string essentialsPlugInCache, string additionalPlugInCache = null)
        {
            var currentEssentialsModificationTime = File.GetLastWriteTimeUtc(essentialsPlugInCache);
            var essentialsModificationTimeMatches = currentEssentialsModificationTime.Equals(_dict[installationInfo.AdditionalRootDirectory].Item1);
            var additionalModificationTimeMatches = true;
            // A null additional path skips that comparison and counts as matching.
            if (additionalPlugInCache != null)
            {
                var currentAdditionalModificationTime = File.GetLastWriteTimeUtc(additionalPlugInCache);
                additionalModificationTimeMatches = currentAdditionalModificationTime.Equals(_dict[installationInfo.AdditionalRootDirectory].Item2);
            }

            return essentialsModificationTimeMatches && additionalModificationTimeMatches;
        }
    }
}
