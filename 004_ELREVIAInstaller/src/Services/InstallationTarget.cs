/*
 * Finds the installations on this machine, runs setups to install them, uninstalls them and starts
 * either their main executable or an HMI tool. Each registered installation provider reports its
 * installations. Every installation then gets its add-ons from the package database and its
 * settings from the settings provider, and the results are kept in a cache guarded by a single
 * lock. Install and start calls build command lines from caller input, stored settings and
 * provider hooks, then hand the process to the shell service. Extension methods resolve paths or
 * root directories to installations using the same scan.
 */
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Models;
using Deployment.Common;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text;
using ELREVIA.Installer.Utils;
using System.Collections.Concurrent;
using System.IO.Abstractions;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Every piece of state is injected except the cache and its lock. Providers are consulted in
    /// enumeration order, so the order of registration decides which provider wins wherever the
    /// first match is taken.
    /// </summary>
    public sealed class InstallationTarget : IInstallationTarget
    {
        private readonly IEnvironment _environment;
        private readonly IShellService _shellService;
        private readonly ISettingsProvider _settingsProvider;
        private readonly IEnumerable<IInstallationProvider> _installationProviders;
        private readonly IPackageDBContext _packageDBContext;
        private readonly ILogger _logger;
        private readonly ILocalPackageHandler _localPackageHandler;
        private readonly IEnumerable<IReporter> _reporter;
        /// <summary>
        /// These three properties hide the System.IO names inside this class, so every file and
        /// directory check goes through the file system supplied by the environment.
        /// </summary>
        private IDirectory Directory => _environment.FileSystem.Directory;
        private IFile File => _environment.FileSystem.File;
        private IPath Path => _environment.FileSystem.Path;

        /// <summary>
        /// Guards the cache and the scan that fills it. Start also holds it while launching, so
        /// launches are serialized with scans. Monitor locks are reentrant, which lets
        /// GetLocalInstallations hold it while FindLocalInstallations takes it again.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Holds the installations found by the most recent scan. Each scan clears it and
        /// GetLocalInstallations refills it, so it never accumulates entries across scans.
        /// </summary>
        private List<Installation> CachedInstallationsInternal { get; } = new List<Installation>();

        /// <summary>
        /// The customizationProviders sequence is stored as the installation providers used for
        /// discovery, setup arguments, start arguments and uninstall.
        /// </summary>
        public InstallationTarget(IEnvironment environment, IShellService shellService, ISettingsProvider settingsProvider, IEnumerable<IInstallationProvider> customizationProviders, IPackageDBContext packageDBContext, ILogger<InstallationTarget> logger, ILocalPackageHandler localPackageHandler, IEnumerable<IReporter> reporter)
        {
            _environment = environment;
            _shellService = shellService;
            _settingsProvider = settingsProvider;
            _installationProviders = customizationProviders;
            _packageDBContext = packageDBContext;
            _logger = logger;
            _localPackageHandler = localPackageHandler;
            _reporter = reporter;
        }

        /// <summary>
        /// Only the operating system's bitness is checked, not the bitness of the current process,
        /// so a 32-bit process on a 64-bit OS still reports x64.
        /// </summary>
        public Architecture GetArchitecture()
        {
            if (!Environment.Is64BitOperatingSystem)
                return Architecture.x32;

            return Architecture.x64;
        }

        /// <summary>
        /// Every call rescans through all providers rather than reading the cache, and leaves the
        /// cache holding exactly the returned items.
        /// </summary>
        public IEnumerable<Installation> GetLocalInstallations(bool additionalPackageInfos = false)
        {
            lock (_lock)
            {
                var items = FindLocalInstallations();
                // FindLocalInstallations has just cleared the cache under the same lock, so this
                // AddRange replaces the contents rather than appending to them.
                CachedInstallationsInternal.AddRange(items);

                return items;
            }
        }

        public bool GetTagsAndLmv(Installation installation)
        {
            return _packageDBContext.GetTagsAndLmv(installation, _localPackageHandler);
        }

        /// <summary>
        /// Builds a single installation for an arbitrary existing directory instead of looking it
        /// up among the scanned ones. A null path throws ArgumentNullException and a missing
        /// directory throws DirectoryNotFoundException.
        /// </summary>
        public Installation GetApaddonTarget(string targetPath)
        {
            if (targetPath == null)
                throw new ArgumentNullException(nameof(targetPath));

            if (!Directory.Exists(targetPath))
                throw new DirectoryNotFoundException();

            Installation target = new Installation(new ApaddonTargetInstallationInfo(targetPath));
            // The collection expression copies the package database result into a concrete list,
            // so later enumeration does not re-query the database.
            target.AddOns = [.. _packageDBContext.GetAddOns(target)];
            // No setup channel is assigned. The add-on channel comes from the global settings, or
            // is null when GetSettings returns null.
            target.Settings = new InstallationSettings
            {
                SetupChannel = null,
                AddOnChannel = _settingsProvider.GetSettings()?.AddOnChannel,
            };

            return target;
        }

        /// <summary>
        /// Convenience overload that installs packages and services, with no separate repositories.
        /// With isModular true and an empty name the installation is named Default. With isModular
        /// false the name becomes null whatever was passed.
        /// </summary>
        public Task<bool> InstallAsync(string setupPath, bool isModular, string destinationFolder, bool silent, string installationName = "", IProductId productId = null)
        {
            var installName = string.IsNullOrEmpty(installationName) ? "Default" : installationName;
            var modularInstallationName = isModular ? installName : null;
            return InstallAsync(setupPath, productId, isModular, destinationFolder, modularInstallationName, silent, noPackages: false, separateRepositories: false, installServices: true);
        }

        /// <summary>
        /// This method is not async, so the path check throws to the caller directly rather than
        /// through the returned task.
        /// </summary>
        public Task<bool> InstallAsync(string setupPath, IProductId productId, bool isModular, string destinationFolder, string installationName, bool silent, bool noPackages, bool separateRepositories, bool installServices)
        {
            // Both a null path and a path to a file that does not exist raise the same
            // ArgumentException.
            if (setupPath == null || !File.Exists(setupPath))
                throw new ArgumentException("Invalid setup path", nameof(setupPath));

            // The log name combines the setup file name with a random component, so parallel
            // installs of the same setup do not share a log. For example, Setup.exe gives
            // install-setup-Setup-<random>.log in the temp directory.
            var logFilePath = Path.Combine(IOUtils.TempDirectory, $"install-setup-{Path.GetFileNameWithoutExtension(setupPath)}-{Path.GetRandomFileName()}.log");
            var ctx = new SetupArgumentsContext2(setupPath, productId, silent, isModular, destinationFolder, installationName, logFilePath, noPackages, separateRepositories, _reporter, installServices: installServices);
            // The providers together turn the context into one command line. A null result means
            // no usable arguments, and the setup is then never started.
            var arguments = _installationProviders.CreateSetupArguments(ctx);

            if (arguments == null)
            {
                return Task.FromResult(false);
            }

            return InstallInternalAsync(setupPath, logFilePath, arguments);
        }

        /// <summary>
        /// Delegates to the first provider whose CanHandle accepts the installation info. It
        /// returns false, without starting anything, for a null installation or when no provider
        /// matches.
        /// </summary>
        public async Task<bool> Uninstall(Installation installation, bool silent)
        {
            if (installation == null)
                return false;

            var provider = _installationProviders.FirstOrDefault(p => p.CanHandle(installation.Info));

            if (provider != null)
            {
                return await provider.Uninstall(installation.Info, silent);
            }

            return false;
        }

        /// <summary>
        /// The work runs on a thread-pool thread under the shared lock. The task yields false when
        /// the installation is null or its executable file is missing.
        /// </summary>
        public Task<bool> Start(Installation installation, string profile, string projectPath, string startArgs, string pidFile = null)
        {
            return Task.Run<bool>(() =>
            {
                lock (_lock)
                {
                    if (installation != null)
                    {
                        var executablePath = installation.Info.ExecutablePath();

                        if (File.Exists(executablePath))
                        {
                            var arguments = CreateStartArguments(installation, profile, projectPath, startArgs);
                            // Arguments are built in two stages: the built-in ones first, then the
                            // providers get the result and can rewrite or extend it for this
                            // installation.
                            arguments = _installationProviders.CreateStartArguments(installation.Info, profile, projectPath, arguments);

                            // The working directory is the installation root joined with its
                            // relative common path, not the folder that holds the executable.
                            var psi = new ProcessStartInfo(executablePath, arguments)
                            {
                                WorkingDirectory = Path.Combine(installation.Info.RootDirectory, installation.Info.RelativeCommonPath)
                            };
                            var process = new Process() { StartInfo = psi };
                            return _shellService.StartProcess(process, pidFile);
                        }
                    }

                    return false;
                }
            });
        }

        /// <summary>
        /// Existence checks only, under Location\GatewayPLC. All three Can methods dereference
        /// installation.Info, so they need a non-null installation.
        /// </summary>
        public bool CanSetControlService(Installation installation)
        {
            var path = Path.Combine(installation.Info.Location, "GatewayPLC", "ELREVIAControlService.exe");
            return File.Exists(path);
        }

        public bool CanSetGatewayService(Installation installation)
        {
            var path = Path.Combine(installation.Info.Location, "GatewayPLC", "GatewayService.exe");
            return File.Exists(path);
        }

        public bool CanStartHmi(Installation installation)
        {
            return File.Exists(Path.Combine(installation.Info.Location, "GatewayPLC", "elreviahmi.exe"));
        }

        /// <summary>
        /// Unlike Start, this neither takes the lock nor goes through provider argument hooks. It
        /// returns false for a null installation or a missing executable.
        /// </summary>
        public Task<bool> StartHmi(Installation installation)
        {
            return Task.Run<bool>(() =>
            {
                if (installation != null)
                {
                    var installationDir = Path.Combine(installation.Info.Location, "GatewayPLC");
                    var hmiPath = Path.Combine(installation.Info.Location, "GatewayPLC", "elreviahmi.exe");

                    if (!File.Exists(hmiPath))
                    {
                        return false;
                    }

                    // The only argument is the path to the cfg file in the same folder, wrapped in
                    // double quotes so a path containing spaces stays one argument.
                    var psi = new ProcessStartInfo(hmiPath, '\"' + Path.Combine(installationDir, "elreviahmi.cfg") + '\"')
                    {
                        WorkingDirectory = installationDir
                    };
                    var process = new Process() { StartInfo = psi };
                    return _shellService.StartProcess(process);
                }

                return false;
            });
        }

        /// <summary>
        /// Serves from the cache when the last scan found anything. If the cache is empty, for
        /// example because no scan has run or the last one found nothing, it triggers a full
        /// rescan.
        /// </summary>
        internal Installation[] InternalGetCachedInstallations()
        {
            if (CachedInstallationsInternal?.Count > 0)
            {
                return CachedInstallationsInternal.ToArray();
            }

            return GetLocalInstallations().ToArray();
        }

        /// <summary>
        /// Scans every provider in turn and each provider's infos in parallel. Concurrent bags
        /// collect the results, so the returned order is not stable between calls.
        /// </summary>
        private List<Installation> FindLocalInstallations()
        {
            var ret = new ConcurrentBag<Installation>();
            lock (_lock)
            {
                // Clearing happens inside the lock before scanning, so readers never see old and
                // new installations mixed.
                CachedInstallationsInternal.Clear();
                var customizationInstallations = new List<(IInstallationProvider Provider, ICollection<Installation> Installations)>();
                foreach (IInstallationProvider provider in _installationProviders)
                {
                    var providerInstallations = new ConcurrentBag<Installation>();
                    // Parallel.ForEach returns only after every body has finished, so each
                    // installation has its add-ons assigned before the settings step and before
                    // the caller sees it, even though it is added to the bags first.
                    Parallel.ForEach(provider.GetInstallations(), (info) =>
                    {
                        var installation = new Installation(info);

                        providerInstallations.Add(installation);
                        ret.Add(installation);

                        installation.AddOns = [.. _packageDBContext.GetAddOns(installation)];
                    });
                    // Installations are kept grouped per provider, because the default settings
                    // for a new installation depend on which provider found it.
                    customizationInstallations.Add((provider, providerInstallations.ToList()));
                }

                // Runs while the lock is still held, so the cache is filled only with
                // installations whose Settings are already assigned.
                LoadInstallationSettings(customizationInstallations);
            }
            return ret.ToList();
        }

        /// <summary>
        /// Non-sandbox installations get settings keyed by Info.Key() in the shared settings.
        /// Sandbox installations get theirs through a separate per-sandbox update.
        /// </summary>
        private void LoadInstallationSettings(IEnumerable<(IInstallationProvider Provider, ICollection<Installation> Installations)> providerInstallations)
        {
            // The callback's return value reports whether the shared settings were modified. It is
            // true only when a default entry was added or a stale one removed.
            _settingsProvider.UpdateSettings((settings) =>
            {
                bool changed = false;
                foreach ((IInstallationProvider provider, ICollection<Installation> installations) in providerInstallations)
                {
                    foreach (var installation in installations.Where(x => x.Info is not ISandboxInstallationInfo))
                    {
                        if (settings.Installations.TryGetValue(installation.Info.Key(), out var value))
                        {
                            installation.Settings = value;
                        }
                        else
                        {
                            // A newly seen installation gets defaults from its provider. The
                            // default provider gets the Releases setup channel, while any other
                            // provider uses its default add-on channel for both channels.
                            installation.Settings = new InstallationSettings
                            {
                                SetupChannel = provider is DefaultInstallationProvider ? "Releases" : provider.DefaultAddOnChannel,
                                AddOnChannel = provider.DefaultAddOnChannel,
                            };
                            // The same settings object is stored in the dictionary and on the
                            // installation, so later changes through either reference are visible
                            // in both.
                            settings.Installations[installation.Info.Key()] = installation.Settings;
                            changed = true;
                        }
                    }
                }

                // The key set includes sandbox installations too, so their entries in the shared
                // settings are not pruned here. Any key that no scanned installation produces is
                // removed.
                var keys = providerInstallations.SelectMany(entry => entry.Installations).Select(i => i.Info.Key()).ToHashSet();
                // The keys are copied to an array first because the dictionary is modified inside
                // the loop.
                foreach (string key in settings.Installations.Keys.ToArray())
                {
                    if (!keys.Contains(key))
                    {
                        settings.Installations.Remove(key);
                        changed = true;
                    }
                }

                return changed;
            });

            // Each sandbox callback takes the settings it is given as the installation's settings
            // and returns true.
            foreach ((IInstallationProvider provider, ICollection<Installation> installations) in providerInstallations)
            {
                foreach (var installation in installations.Where(x => x.Info is ISandboxInstallationInfo))
                {
                    _settingsProvider.UpdateSandBoxSettings(installation.Info, (settings) =>
                    {
                        installation.Settings = settings;
                        return true;
                    });
                }
            }
        }

        /// <summary>
        /// Starts the setup, polls until it exits, and maps exit code 0 to success. Every other
        /// outcome is logged and returns false, and the log file is removed in all cases.
        /// </summary>
        private async Task<bool> InstallInternalAsync(string setupPath, string logFilePath, string arguments)
        {
            try
            {
                var verb = string.Empty;
                // The verb is set only when the current process is not already elevated.
                if (!_shellService.IsElevated())
                {
                    verb = "runas";
                }

                var psi = new ProcessStartInfo()
                {
                    Verb = verb,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    FileName = setupPath,
                    Arguments = arguments ?? string.Empty,
                };
                // The log's directory and an empty log file are created before the setup starts.
                // The stream is disposed at once, so no handle stays open while the setup runs.
                Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                await File.Create(logFilePath).DisposeAsync();

                var process = new Process() { StartInfo = psi };
                if (_shellService.StartProcess(process))
                {
                    process.BeginOutputReadLine();
                    // Polling every 50 ms keeps the setup window brought to the front for as long
                    // as the process runs.
                    while (!process.HasExited)
                    {
                        _shellService.BringToFront(process, true);
                        await Task.Delay(50);
                    }

                    int exitCode = process.ExitCode;
                    if (exitCode == 0)
                    {
                        return true;
                    }

                    string errorMessage;
                    try
                    {
                        // stderr is read only after exit, while stdout is drained as it comes. A
                        // setup that writes a lot to stderr can therefore block before exiting. If
                        // reading fails, the message falls back to the exit code.
                        errorMessage = await process.StandardError.ReadToEndAsync();
                    }
                    catch
                    {
                        errorMessage = $"ExitCode={exitCode}";
                    }

                    _logger.LogInformation("Setup installation failed: {0}", errorMessage);
                }
                else
                {
                    _logger.LogError("Setup installation failed: Could not start Process: '" + setupPath + "'");
                }

                return false;
            }
            finally
            {
                // The cleanup runs on success, failure and exceptions alike. Delete errors are
                // swallowed so they cannot replace the method's result or exception.
                if (File.Exists(logFilePath))
                {
                    try
                    {
                        File.Delete(logFilePath);
                    }
                    catch
                    {
                        // intended empty block
                    }
                }
            }
        }

        /// <summary>
        /// The order of the output is fixed: profile, project, additional folder, repository root,
        /// product path component, culture, then the raw startArgs. Each generated option is left
        /// out when startArgs already contains that option name as a substring. For profile P1,
        /// project a.project and null startArgs the result begins with --profile="P1"
        /// --project="a.project".
        /// </summary>
        public string CreateStartArguments(Installation installation, string profile, string projectPath, string startArgs)
        {
            StringBuilder arguments = new StringBuilder();

            //Use provided profile else the last one used
            bool hasNoProfilArgument = string.IsNullOrEmpty(startArgs) || !startArgs.Contains("--profile");
            // An explicit profile wins over the installation's last used profile. Neither is added
            // when startArgs already mentions --profile.
            if (!string.IsNullOrEmpty(profile) && hasNoProfilArgument)
            {
                arguments.Append(" --profile=\"").Append(profile).Append('\"');
            }
            else if (!string.IsNullOrEmpty(installation.Profile) && hasNoProfilArgument)
            {
                arguments.Append(" --profile=\"").Append(installation.Profile).Append('\"');
            }

            //Last with project argument (--project or --projectarchive)
            ProjectStartArguments(arguments, projectPath, startArgs);

            // The folder path is trimmed before quoting, so surrounding whitespace from the
            // installation info never reaches the command line.
            if (installation.Info.IsAdditionalFolder())
            {
                //Without parameter additionalfolder the startup creates this folder (for sandboxes)
                if (string.IsNullOrEmpty(startArgs) || !startArgs.Contains("--additionalfolder"))
                {
                    arguments.Append(" --additionalfolder=\"").Append(installation.Info.AdditionalRootDirectory.Trim()).Append("\"");
                }
            }
            //Always add a common repository as sandbox default. Has no effect for already existing sandbox configurations and enables the installation in sandbox folder again
            {
                // The repository root and product path component are added on every call and are
                // not checked against startArgs.
                arguments.Append(" --repositoryRoot=\"C:\\ProgramData\\Roaming\\Lanrovel\\PlcDesigner4\" --productPathComponent=\"PLCDesigner\"");
            }
            InternationalStartArguments(arguments, startArgs);

            if (!string.IsNullOrEmpty(startArgs))
            {
                // Caller arguments go last and are appended exactly as given.
                arguments.Append(startArgs);
            }

            return arguments.ToString();
        }

        /// <summary>
        /// Nothing is added when startArgs already has --culture. Otherwise the culture comes from
        /// the process command line, then from the stored settings, then from the current thread
        /// culture, in that order of precedence.
        /// </summary>
        private void InternationalStartArguments(StringBuilder arguments, string startArgs)
        {
            if (string.IsNullOrEmpty(startArgs) || !startArgs.Contains("--culture"))
            {
                var installationCulture = _settingsProvider.GetSettings().Culture;
                // Override the installation settings with the command line parameters
                if (CommandLineHelper.GetCultureFromCommandLine(out string commandLineCulture))
                {
                    installationCulture = commandLineCulture;
                }

                if (string.IsNullOrEmpty(installationCulture))
                {
                    installationCulture = Thread.CurrentThread.CurrentCulture.Name;
                }

                // Workaround to support Chinese
                if (installationCulture == "zh-Hans")
                {
                    // zh-Hans is rewritten to zh-CHS before it is passed on. All other culture
                    // names pass unchanged.
                    installationCulture = "zh-CHS";
                }

                // A thread culture can have an empty name (the invariant culture), so the option
                // is still skipped when no name was found.
                if (!string.IsNullOrEmpty(installationCulture))
                {
                    arguments.Append($" --culture=\"{installationCulture}\"");
                }
            }
        }

        /// <summary>
        /// Adds exactly one project option, or none when projectPath is empty or startArgs already
        /// has a project option.
        /// </summary>
        private void ProjectStartArguments(StringBuilder arguments, string projectPath, string startArgs)
        {
            if (!string.IsNullOrEmpty(projectPath))
            {
                //Check for both project and projectarchive
                if (string.IsNullOrEmpty(startArgs) || (!startArgs.Contains("--project") && !startArgs.Contains("--projectarchive")))
                {
                    // The extension test ignores case, so My.PROJECTARCHIVE yields
                    // --projectarchive, while any other extension yields --project.
                    if (Path.GetExtension(projectPath).Equals(".projectarchive", StringComparison.InvariantCultureIgnoreCase))
                    {
                        arguments.Append(" --projectarchive=\"").Append(projectPath).Append('\"');
                        return;
                    }
                    arguments.Append(" --project=\"").Append(projectPath).Append('\"');
                }
            }
        }
    }

    /// <summary>
    /// Helpers on IInstallationTarget that resolve a path or root directory to an installation,
    /// plus task aggregation for batches of installation tasks.
    /// </summary>
    public static class InstallationTargetExtensions
    {
        /// <summary>
        /// A null sequence is treated as empty, and an empty sequence yields true.
        /// </summary>
        public static async Task<bool> WhenAllCompleted(this IAsyncEnumerable<(Installation Installation, Task<bool> Task)> installationTasks)
        {
            var success = true;

            await foreach ((Installation _, Task<bool> task) in installationTasks ?? AsyncEnumerable.Empty<(Installation, Task<bool>)>())
            {
                // The non-short-circuit & makes sure every task is awaited even after one has
                // returned false. The result is true only when all of them returned true.
                success = success & await task.ConfigureAwait(false);
            }

            return success;
        }

        // Retreive an Installation from a (full or relative) 'installation path' to use for START (requires special consideration for 'Additional Folder' installations)
        public static Installation GetInstallationFromPath(this IInstallationTarget installationTarget, string installationPath)
        {
            // The installations are matched on AdditionalRootDirectory after a fresh scan. With no
            // match it falls back to GetApaddonTarget, which throws DirectoryNotFoundException for
            // a path that does not exist.
            if (installationTarget == null)
                throw new ArgumentNullException(nameof(installationTarget));

            if (installationPath == null)
                throw new ArgumentNullException(nameof(installationPath));

            // Check if 'installationPath' points to an 'Additional Path' installation
            var target = installationTarget.GetLocalInstallations()
                .FirstOrDefault(i => IOUtils.PathCompare(i.Info.AdditionalRootDirectory, installationPath) == 0);

            // Might be an ValreFen2 'Additional Path' (installer) using its '%ProgramData%' folder
            // in that case, the 'installationPath' doesnt establish any connection to the original 'rootDir'
            return target ?? installationTarget.GetApaddonTarget(installationPath);
        }

        // Retreive an Installation from a (full or relative) 'installation path' to use for UPDATE/DOWNGRADE (minor difference to above START call)
        public static Installation GetDefaultInstallationFromPath(this IInstallationTarget installationTarget, string installationPath)
        {
            // Only DefaultInstallationInfo entries are considered, matched on
            // AdditionalRootDirectory. It returns null when none match, and never falls back to a
            // directory-based target.
            if (installationTarget == null)
                throw new ArgumentNullException(nameof(installationTarget));

            if (installationPath == null)
                throw new ArgumentNullException(nameof(installationPath));

            // Check if 'installationPath' points to a 'Default' or 'Additional Path' installation
            return installationTarget.GetLocalInstallations()
                .Where(x => x.Info is DefaultInstallationInfo)
                .FirstOrDefault(i => IOUtils.PathCompare(i.Info.AdditionalRootDirectory, installationPath) == 0);
        }

        // Determine the "Real" 'Default' installation from a 'root directory' path (used for 'AddOn' target selection)
        public static IInstallationInfo GetInstallationFromRootDir(this IInstallationTarget installationTarget, string rootDir)
        {
            if (installationTarget == null)
                throw new ArgumentNullException(nameof(installationTarget));

            // The concrete InstallationTarget is served from its cache when possible, while other
            // implementations are rescanned. Among the infos sharing the root, a
            // non-additional-folder one or one named Default is preferred, then the first match.
            // It returns null when none share the root.
            if (rootDir == null)
                throw new ArgumentNullException(nameof(rootDir));

            // Get ALL by ELREVIA.Installer
            IEnumerable<IInstallationInfo> allInfos = installationTarget is InstallationTarget target ?
                target.InternalGetCachedInstallations().Select(i => i.Info) :
                installationTarget.GetLocalInstallations().Select(i => i.Info).ToArray();

            // Determine all installations pointing to a common 'rootDir'
            var results = allInfos.Where(info => IOUtils.PathCompare(info.RootDirectory, rootDir) == 0).ToArray();

            // Return 'Default' if found
            return results.FirstOrDefault(i => !i.IsAdditionalFolder() || i.Name.EqualsInstallationName("Default")) ??
                   // or the first one, regardless of what it is
                   results.FirstOrDefault();
        }
    }
}
