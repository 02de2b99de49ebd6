/*
 * Resolves a channel, looks up its package repository, parses the search criteria against that
 * repository and writes the package ids that the searches return. The channel comes from the
 * channel options, or else from the global settings' add-on channel. The constructor registers the
 * options, and System.CommandLine binds their values by name onto the properties of
 * DiscoverAddOnsCommandParameters before DiscoverAddOnsAsync runs. A missing channel, repository
 * or criteria list ends the command with -1 before any search. A failed search only sets the
 * status and lets the remaining searches run.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;
using ELREVIA.Installer.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ValreFen.CLI;
using ValreFen.CLI.Data;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Looks up add-on packages in a repository channel and writes the matching package ids as
    /// output.
    /// </summary>
    public sealed class DiscoverAddOnsCommand : Command
    {
        private readonly ISettingsProvider _settingsProvider;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly ILogger<DiscoverAddOnsCommand> _logger;

        public DiscoverAddOnsCommand(ISettingsProvider settingsProvider, IPackageRepositoryProvider packageRepositoryProvider, ILogger<DiscoverAddOnsCommand> logger)
            : base(Constants.DiscoverAddOnsSwitch, Resources.DiscoverAddOnsSwitchDescription)
        {
            _settingsProvider = settingsProvider;
            _packageRepositoryProvider = packageRepositoryProvider;
            _logger = logger;

            AddOption(new ChannelOption());
            AddOption(new ChannelFileOption());
            AddOption(new OutputFileOption());
            AddOption(new Option<string>(Constants.SearchCriteriaOption, Resources.SearchCriteriaOptionDescription));
            AddOption(new Option<FileInfo>(Constants.SearchCriteriaFileOption, Resources.SearchCriteriaFileOptionDescription));
            AddOption(new Option<bool>(Constants.CompleteOption, Resources.CompleteOptionDescription));

            Handler = CommandHandler.Create<DiscoverAddOnsCommandParameters>(DiscoverAddOnsAsync);
        }

        /// <summary>
        /// With --complete every criterion is searched on its own and gives one entry (an empty one
        /// when nothing matches); otherwise one combined search lists all hits. Output is written
        /// even after a failed search.
        /// </summary>
        private async Task<int> DiscoverAddOnsAsync(DiscoverAddOnsCommandParameters args)
        {
            // A null result means the channel input could not be read. An empty string means no
            // channel was given.
            var channel = await Common.ParseChannel(args.Channel, args.ChannelFile, args.Console);
            if (channel == null)
            {
                return -1;
            }

            // An empty channel falls back to the add-on channel from the global settings, or to an
            // empty string when that is unset.
            if (channel.Length == 0)
            {
                channel = _settingsProvider.GetSettings().AddOnChannel ?? string.Empty;
            }

            // The provider's indexer yields null for a channel it has no repository for.
            var repository = _packageRepositoryProvider[channel];
            if (repository is null)
            {
                args.Console.Error.Write(string.Format(Resources.Channel0NotKnown, channel));
                return -1;
            }

            // Criteria are parsed with this repository's artifact handler, so the repository must
            // be resolved first.
            var searchCriterias = await Common.ParseSearchCriteria<PackageSearchCriteria, PackageKey, SemanticVersion>(args.SearchCriteria, args.SearchCriteriaFile, repository.ArtifactHandler, args.Console);
            if (searchCriterias is null)
            {
                return -1;
            }

            var status = 0;
            var result = new List<PackageIdData>();
            // For criteria A, B and C, --complete gives three searches [A], [B] and [C]. Without
            // it there is one search [A, B, C].
            var groups = args.Complete ? searchCriterias.Select(c => new[] { c }) : new[] { searchCriterias.ToArray() };

            foreach (var criteria in groups)
            {
                try
                {
                    // Search returns an observable. ToList gathers every emitted id into one list,
                    // which is awaited before mapping.
                    var found = (await _packageRepositoryProvider.Search(channel, criteria).ToList()).Select(id => new PackageIdData(id)).ToList();
                    // In complete mode each successful search adds exactly one entry: its first
                    // hit, or an empty PackageIdData when nothing matched.
                    result.AddRange(args.Complete ? new[] { found.FirstOrDefault() ?? new PackageIdData() } : found);
                }
                catch (Exception exception)
                {
                    // The continuing message is used in complete mode because the loop goes on to
                    // the next criterion.
                    var message = args.Complete ? Resources.ErrorGettingArtifacts_Continuing : Resources.ErrorGettingArtifacts;
                    args.Console.Error.WriteLine(message + " " + Resources.SeeEventLogForDetails);
                    // The failing criteria are logged as JSON so the log shows which search
                    // failed.
                    _logger.LogError(exception, message + Environment.NewLine + JsonConvert.SerializeObject(criteria));
                    status = -1;
                }
            }

            // The result holds the hits of every search that succeeded, even when status is -1.
            await Common.WriteOutput(result, args.OutputFile, args.Console);
            return status;
        }
    }
}
