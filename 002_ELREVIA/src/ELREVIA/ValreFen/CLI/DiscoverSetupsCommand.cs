/*
 * Registers the "--discoverSetups" command and binds its handler to DiscoverSetupsAsync. The
 * handler resolves a channel, looks up that channel's setup repository and parses search criteria.
 * It then searches in one of two modes, collecting artifact ids into one list that is always
 * written to the output. It returns 0 on success and -1 on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Deployment.Repository;
using Deployment.Repository.Setup;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using ELREVIA.ValreFen.CLI;
using ELREVIA.Installer;
using ELREVIA.Installer.Api;
using ELREVIA.Installer.Services;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.Extensions.Logging;
using Resources = ValreFen.CLI.Resources;

namespace ELREVIA.ValreFen.CLI
{
	public class DiscoverSetupsCommand : Command
	{
		private readonly ISettingsProvider _settingsProvider;
		private readonly ISetupRepositoryProvider _setupRepositoryProvider;
		private readonly ILogger<DiscoverSetupsCommand> _logger;

		public DiscoverSetupsCommand(
			ISettingsProvider settingsProvider,
			ISetupRepositoryProvider setupRepositoryProvider,
			ILogger<DiscoverSetupsCommand> logger
		)
			: base("--discoverSetups", Resources.DiscoverSetupsSwitchDescription)
		{
			_settingsProvider = settingsProvider;
			_setupRepositoryProvider = setupRepositoryProvider;
			_logger = logger;

			AddOption(new ChannelOption());
			AddOption(new ChannelFileOption());
			AddOption(new OutputFileOption());
			AddOption(new Option<string>("--searchCriteria", Resources.SearchCriteriaOptionDescription));
			AddOption(new Option<FileInfo>("--searchCriteriaFile", Resources.SearchCriteriaFileOptionDescription));
			AddOption(new Option<bool>("--complete", Resources.CompleteSetupOptionDescription));
			// System.CommandLine binds option values to DiscoverSetupsCommandParameters properties
			// by name, so renaming an option or property silently breaks binding, for example
			// "--searchCriteriaFile" to SearchCriteriaFile.
			Handler = CommandHandler.Create<DiscoverSetupsCommandParameters>(DiscoverSetupsAsync);
		}
		private async Task<int> DiscoverSetupsAsync(DiscoverSetupsCommandParameters args)
		{
			var deserializedChannel = await Common.ParseChannel(args.Channel, args.ChannelFile, args.Console);
			// A null channel means parsing failed, while an empty one means no channel was given.
			if (deserializedChannel == null)
			{
				return -1;
			}

			if (deserializedChannel.Length == 0)
			{
				deserializedChannel = _settingsProvider.GetSettings().AddOnChannel;
			}

			// The provider's indexer yields null for a channel it does not know, which is reported
			// to the user.
			var repository = _setupRepositoryProvider[deserializedChannel];
			if (repository is null)
			{
				args.Console.Error.Write(string.Format(Resources.Channel0NotKnown, deserializedChannel));
				return -1;
			}

			var searchCriterias = await Common.ParseSearchCriteria<SetupSearchCriteria, SetupKey, SetupVersion>(args.SearchCriteria, args.SearchCriteriaFile, repository.ArtifactHandler, args.Console);
			if (searchCriterias is null)
			{
				return -1;
			}
			var status = 0;

			var result = new List<ArtifactId<SetupKey, SetupVersion>>();
			// With "--complete", each criterion is searched on its own, so each successful
			// criterion adds exactly one entry to the result.
			if (args.Complete)
			{
				status = SearchSetupsComplete(searchCriterias, deserializedChannel, result, args.Console);
			}
			else
			{
				status = SearchSetups(searchCriterias, deserializedChannel, result, args.Console);
			}
			// Output is written even when a search failed, so partial results still reach the
			// output alongside a -1 status.
			await Common.WriteOutput(result, args.OutputFile, args.Console);
			return status;
		}

		/// <summary>
		/// Errors for one criterion are logged with that criterion as JSON, and the loop moves on
		/// to the next. For example, with three criteria where the second throws, the result holds
		/// two entries and the method returns -1.
		/// </summary>
		private int SearchSetupsComplete(IEnumerable<SetupSearchCriteria> searchCriterias, string deserializedChannel, List<ArtifactId<SetupKey, SetupVersion>> result, IConsole console)
		{
			int status = 0;
			foreach (var searchCriteria in searchCriterias)
			{
				try
				{
					var resultEnumerable = _setupRepositoryProvider.Search(deserializedChannel, new[] { searchCriteria });

					// ToEnumerable blocks on the observable search, and only its first id is kept.
					// A null observable or an empty sequence falls through to the empty
					// placeholder id below.
					var artifactId = resultEnumerable?.ToEnumerable().FirstOrDefault();
					if (artifactId is null)
					{
						artifactId = new SetupId(new SetupKey(), new SetupVersion());
					}

					result.Add(artifactId);
				}
				catch (Exception exception)
				{
					console.Error.WriteLine(Resources.ErrorGettingArtifacts_Continuing + " " + Resources.SeeEventLogForDetails);
					_logger.LogError(exception, Resources.ErrorGettingArtifacts_Continuing + Environment.NewLine + JsonSerializer.Serialize(searchCriteria));
					status = -1;
				}
			}

			return status;
		}

		/// <summary>
		/// Runs a single search with all criteria together. If enumeration throws partway, ids
		/// added before the exception stay in the result.
		/// </summary>
		private int SearchSetups(IEnumerable<SetupSearchCriteria> searchCriterias, string deserializedChannel, List<ArtifactId<SetupKey, SetupVersion>> result, IConsole console)
		{
			try
			{
				var searchedArtifactIds = _setupRepositoryProvider.Search(
						deserializedChannel,
						searchCriterias.ToArray()
					)
					.ToEnumerable();

				foreach (var artifactId in searchedArtifactIds)
				{
					result.Add(artifactId);
				}
			}
			catch (Exception exception)
			{
				console.Error.Write(Resources.ErrorGettingArtifacts + " " + Resources.SeeEventLogForDetails);
				_logger.LogError(exception, Resources.ErrorGettingArtifacts + Environment.NewLine + JsonSerializer.Serialize(searchCriterias));
				return -1;
			}
			return 0;
		}
	}
}
