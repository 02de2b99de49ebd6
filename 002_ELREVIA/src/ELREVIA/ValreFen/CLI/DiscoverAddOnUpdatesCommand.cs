/*
 * A command-line command that reports, for one installation, the newest add-on versions that its
 * channel offers. The handler picks the installation and the channel, using the installation's
 * add-on channel as the fallback. It refuses to run again within a day of the last check unless
 * --force is given. It fetches browse data once and asks the repository provider for compatible
 * updates of each installed package under the update mode. Only after a successful scan does it
 * store the check time through RecordCheck; it then writes the list to the output.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;
using System.Threading.Tasks;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Logging;
using ValreFen.CLI;
using ValreFen.CLI.Data;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Lists the newest update the channel offers for each installed add-on, within the update
    /// mode. A check runs at most once a day per installation unless --force is given.
    /// </summary>
    public sealed class DiscoverAddOnUpdatesCommand : Command
    {
        /// <summary>
        /// One day, compared with the last check time stored in the installation's settings.
        /// </summary>
        internal static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

        private readonly IInstallationTarget _installationTarget;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly ISettingsProvider _settingsProvider;
        private readonly ITime _time;
        private readonly ILogger<DiscoverAddOnUpdatesCommand> _logger;

        public DiscoverAddOnUpdatesCommand(IInstallationTarget installationTarget, IPackageRepositoryProvider packageRepositoryProvider,
            ISettingsProvider settingsProvider, ITime time, ILogger<DiscoverAddOnUpdatesCommand> logger)
            : base(Constants.DiscoverAddOnUpdatesSwitch, Resources.DiscoverAddOnUpdatesSwitchDescription)
        {
            _installationTarget = installationTarget;
            _packageRepositoryProvider = packageRepositoryProvider;
            _settingsProvider = settingsProvider;
            _time = time;
            _logger = logger;

            // Marked as required, so the parser rejects a call that does not name an installation
            // folder.
            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new ChannelOption());
            AddOption(new ChannelFileOption());
            AddOption(new OutputFileOption());
            AddOption(new UpdateModeOption());
            AddOption(new ForceOption());

            Handler = CommandHandler.Create<DiscoverAddOnUpdatesCommandParameters>(DiscoverAddOnUpdatesAsync);
        }

        private async Task<int> DiscoverAddOnUpdatesAsync(DiscoverAddOnUpdatesCommandParameters args)
        {
            var installation = Common.GetInstallation(_installationTarget, args.Location, args.Console);
            if (installation is null)
            {
                return -1;
            }

            var channel = await Common.ParseChannel(args.Channel, args.ChannelFile, args.Console);
            if (channel == null)
            {
                return -1;
            }

            if (channel.Length == 0)
            {
                channel = installation.Settings.AddOnChannel ?? string.Empty;
            }

            // The provider is indexed by channel name; null means the channel is not known.
            var repository = _packageRepositoryProvider[channel];
            if (repository is null)
            {
                args.Console.Error.Write(string.Format(Resources.Channel0NotKnown, channel));
                return -1;
            }

            // Read once, so the same instant serves both the interval test and the stored check
            // time.
            var now = _time.Now;
            // For example, a last check at 08:00 and now 20:00 on the same day gives 12 hours,
            // which is under a day, so without --force the command returns -1.
            if (!args.Force && now - installation.Settings.LastCliPackageUpdateCheck < CheckInterval)
            {
                args.Console.Error.Write(Resources.DiscoverUpdatesTimeCheckFailedUseForce);
                return -1;
            }

            // An explicit --updateMode overrides the mode stored for the installation.
            var updateMode = args.UpdateMode ?? installation.Settings.UpdateMode;
            var comparer = repository.ArtifactHandler.VersionComparer;
            var result = new List<PackageIdData>();
            try
            {
                // Browse data is fetched once for the channel and reused for every package in the
                // loop.
                var browseData = await _packageRepositoryProvider.GetBrowseDataAsync(channel);
                foreach (var package in installation.AddOns.Select(a => a.Package).OnlyHighestVersions())
                {
                    var versions = await _packageRepositoryProvider.FindNewestCompatibleUpdates(repository, package, updateMode, browseData);
                    // Keeps only versions above the installed one, using the repository's own
                    // comparer, and takes the highest; for example, installed 1.2.0 with 1.1.0,
                    // 1.3.0 and 1.4.0 offered gives 1.4.0.
                    var newest = versions.Where(v => comparer.Compare(v, package.Version) > 0).OrderByDescending(v => v, comparer).FirstOrDefault();
                    if (newest != null)
                    {
                        result.Add(new PackageIdData(new ArtifactId<PackageKey, SemanticVersion>(package.Key, newest)));
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure in the scan stops the whole command with -1 before the check time is
                // recorded, so a failed run does not block the next one.
                args.Console.Error.Write(Resources.ErrorGettingArtifacts + " " + Resources.SeeEventLogForDetails);
                _logger.LogError(exception, Resources.ErrorGettingArtifacts);
                return -1;
            }

            // Recorded only after a successful scan, even when no update was found.
            RecordCheck(_settingsProvider, installation, entry => entry.LastCliPackageUpdateCheck = now);

            await Common.WriteOutput(result, args.OutputFile, args.Console);
            // When an output file is given, a one-line summary is also printed to the console.
            if (args.OutputFile != null)
            {
                args.Console.Out.Write(result.Count > 0 ? Resources.AddOnUpdatesAvailaible : Resources.NoAddOnUpdatesAvailable);
            }
            return 0;
        }

        /// <summary>
        /// Stores the time of a check in the installation's settings.
        /// </summary>
        internal static void RecordCheck(ISettingsProvider settingsProvider, Installation installation, Action<InstallationSettings> record)
        {
            // The lambda edits the settings object handed in by the provider and always returns
            // true.
            settingsProvider.UpdateSettings(s =>
            {
                var key = installation.Info.Key();
                // An installation without its own entry gets one copied from its current settings,
                // so the recorded time joins those values instead of a blank entry.
                if (!s.Installations.TryGetValue(key, out var entry))
                {
                    s.Installations[key] = entry = new InstallationSettings(installation.Settings);
                }
                // The caller chooses which field to set; the handler above stores the last CLI
                // package update check time.
                record(entry);
                return true;
            }, installation.Info);
        }
    }
}
