/*
 * Resolves an installation, then a channel from the options or else the installation's own setup
 * channel, then that channel's setup repository. Before searching it compares the clock with the
 * installation's last CLI patch check against the shared interval of DiscoverAddOnUpdatesCommand.
 * It then enumerates the repository versions of the installation's setup key. Each run that
 * reaches the end stores the current time through DiscoverAddOnUpdatesCommand.RecordCheck, so the
 * two commands share one throttling scheme.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Logging;
using ValreFen.CLI;
using ValreFen.CLI.Data;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Lists the newer setup versions (patches) of an installation's product in the setup channel,
    /// newest first. Only installations whose update mode takes every update get setup updates. A
    /// check runs at most once a day per installation unless --force is given.
    /// </summary>
    public sealed class DiscoverSetupUpdatesCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly ISettingsProvider _settingsProvider;
        /// <summary>
        /// An injected clock, so the interval test reads time through this interface rather than
        /// the system clock.
        /// </summary>
        private readonly ITime _time;
        private readonly ILogger<DiscoverSetupUpdatesCommand> _logger;

        public DiscoverSetupUpdatesCommand(IInstallationTarget installationTarget, ISetupRepositoryProvider setupRepositoryProvider,
            ISettingsProvider settingsProvider, ITime time, ILogger<DiscoverSetupUpdatesCommand> logger)
            : base(Constants.DiscoverSetupUpdatesSwitch, Resources.DiscoverSetupUpdatesSwitchDescription)
        {
            _installationTarget = installationTarget;
            _setupRepositoryProvider = setupRepositoryProvider;
            _settingsProvider = settingsProvider;
            _time = time;
            _logger = logger;

            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new ChannelOption());
            AddOption(new ChannelFileOption());
            AddOption(new OutputFileOption());
            AddOption(new ForceOption());

            Handler = CommandHandler.Create<DiscoverSetupUpdatesCommandParameters>(DiscoverSetupUpdatesAsync);
        }

        private async Task<int> DiscoverSetupUpdatesAsync(DiscoverSetupUpdatesCommandParameters args)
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
                // Unlike add-on discovery, the fallback is the installation's setup channel, not
                // the global settings.
                channel = installation.Settings.SetupChannel ?? string.Empty;
            }

            var repository = _setupRepositoryProvider[channel];
            if (repository is null)
            {
                args.Console.Error.Write(string.Format(Resources.Channel0NotKnown, channel));
                return -1;
            }

            // The time is read once, so the value tested here is the same one recorded as the last
            // check.
            var now = _time.Now;
            // For example, with a last check at 10:00 and now at 15:00 the same day, the 5 hour
            // gap is under the interval and the command refuses without --force.
            if (!args.Force && now - installation.Settings.LastCliPatchCheck < DiscoverAddOnUpdatesCommand.CheckInterval)
            {
                args.Console.Error.Write(Resources.DiscoverUpdatesTimeCheckFailedUseForce);
                return -1;
            }

            var result = new List<SetupIdData>();
            // When the mode does not take setup updates, or the product has no setup id, the
            // result stays empty but the run still succeeds and is recorded.
            if (UpdateMode.IsUpdateModeValidForSetupUpdate(installation.Settings.UpdateMode) && installation.ProductId.GetSetupId(out var setupId))
            {
                // One comparer, taken from the repository's artifact handler, serves both the
                // filter and the sort, so both follow the repository's version rules.
                var comparer = repository.ArtifactHandler.VersionComparer;
                try
                {
                    // With 2.1.0 installed and 2.0.0, 2.1.0, 2.2.0 and 3.0.0 in the repository,
                    // the strict comparison keeps 3.0.0 and 2.2.0 in that order.
                    result.AddRange((await repository.EnumerateVersions(setupId.Key).ToList())
                        .Where(id => comparer.Compare(id.Version, setupId.Version) > 0)
                        .OrderByDescending(id => id.Version, comparer)
                        .Select(id => new SetupIdData(id)));
                }
                catch (Exception exception)
                {
                    args.Console.Error.Write(Resources.ErrorGettingArtifacts + " " + Resources.SeeEventLogForDetails);
                    _logger.LogError(exception, Resources.ErrorGettingArtifacts);
                    // Returning here skips RecordCheck, so a failed lookup does not start a new
                    // interval.
                    return -1;
                }
            }

            DiscoverAddOnUpdatesCommand.RecordCheck(_settingsProvider, installation, entry => entry.LastCliPatchCheck = now);

            await Common.WriteOutput(result, args.OutputFile, args.Console);
            // The summary line is printed only when the output went to a file.
            if (args.OutputFile != null)
            {
                args.Console.Out.Write(result.Count > 0 ? Resources.SetupUpdatesAvailaible : Resources.NoSetupUpdatesAvailable);
            }
            return 0;
        }
    }
}
