/*
 * Downloads add-on packages into a target directory, taking the list either from a JSON list of
 * ids and versions or from the add-ons of an installation found at a location. DownloadAddOn
 * parses and checks the arguments, picks the repository, and hands the list to DownloadPackages,
 * which fetches each package in turn through the repository provider. The console and the package
 * in flight are held in fields so the progress callbacks can report on them, so _console must be
 * set before any download starts.
 */
using ValreFen.CLI;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command for downloading an addon
    /// </summary>
    public class DownloadAddOnCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        /// <summary>
        /// Set at the start of each DownloadAddOn call and read by DownloadPackages and
        /// StageHandler, which have no console parameter of their own.
        /// </summary>
        private IConsole? _console;
        /// <summary>
        /// The package currently being fetched, which StageHandler and the failure message read to
        /// name the add-on.
        /// </summary>
        private GuidAndVersion _currentAddOn;
        private readonly Config _config;

        /// <summary>
        /// Creates a download addOn command
        /// </summary>
        /// <param name="installationTarget">The access to the installation</param>
        /// <param name="packageRepositoryProvider">The access to the installations reposirotries</param>
        public DownloadAddOnCommand(IInstallationTarget installationTarget, IPackageRepositoryProvider packageRepositoryProvider, ISettingsProvider settingsProvider) : base(
            "--downloadAddOn",
            Resources.DownloadAddOnSwitchDescription)
        {
            _installationTarget = installationTarget;
            _packageRepositoryProvider = packageRepositoryProvider;
            _config = settingsProvider.GetConfig();

            // The target directory is required, while location and packageIds stay optional
            // because ArgumentsCheck demands exactly one of them.
            Add(new TargetDirectoryOption { IsRequired = true });
            Add(new AdditionalFolderOption());
            Add(new ChannelOption());
            Add(new Option<string>("--packageIds", Resources.PackageIdsOptionDescription));

            // The four string parameters of DownloadAddOn are bound from the options by name, with
            // the console passed last.
            Handler = CommandHandler.Create<string, string, string, string, IConsole>(DownloadAddOn);
        }

        private async Task<int> DownloadAddOn(string targetDirectory, string location, string? channel, string? packageIds, IConsole console)
        {
            _console = console;

            List<GuidAndVersion> downloadList;

            try
            {
                // A missing or empty packageIds gives an empty list, and malformed JSON throws,
                // ending the command with -1 before any other check.
                var parsedIds = string.IsNullOrEmpty(packageIds) ? null : Newtonsoft.Json.JsonConvert.DeserializeObject<List<GuidAndVersion>>(packageIds);
                downloadList = parsedIds ?? new List<GuidAndVersion>();
            }
            catch
            {
                console.Error.Write(string.Format(Resources.CouldNotDeserialize__0__, "packageIds"));
                return -1;
            }

            if (!ArgumentsCheck(targetDirectory, downloadList, location, channel, console))
            {
                return -1;
            }

            string repository = "Releases";
            List<GuidAndVersion> addOns;

            // With a location, the installation's own add-ons are downloaded instead of a package
            // list, which ArgumentsCheck has already required to be empty.
            if(!string.IsNullOrEmpty(location))
            {
                Installation? installation = Common.GetInstallation(_installationTarget, location, console);

                if (installation == null)
                {
                    return -1;
                }

                // Add-ons for which the config's NoInstall returns true are left out, and each
                // remaining one is reduced to its id and version.
                addOns = installation.AddOns.Where(x => !_config.NoInstall(x.Package.Key.Id, x.Package.Key.Id2)).Select(x => new GuidAndVersion(x.Package.Key.Id!.Value, x.Package.Version.ToVersion())).ToList();

                if (!string.IsNullOrEmpty(installation.Settings.AddOnChannel))
                {
                    repository = installation.Settings.AddOnChannel!;
                }
            }
            else
            {
                addOns = downloadList!;
            }

            // The repository is chosen in this order: the default "Releases", then the
            // installation's AddOnChannel, then an explicit --channel, which wins over both.
            if (!string.IsNullOrEmpty(channel))
            {
                repository = channel!;
            }

            var packageRepository = _packageRepositoryProvider[repository];

            // ArgumentsCheck only validated an explicit channel, so this check covers an unknown
            // AddOnChannel taken from the installation.
            if (packageRepository == null)
            {
                console.Error.Write(string.Format(Resources.Channel0NotKnown, repository));
                return -1;
            }

            RepositoryProgress progress = new RepositoryProgress(ProgressInfoHandler, StageHandler);
            bool ok = await DownloadPackages(addOns, packageRepository!, progress, targetDirectory);
            // The finished message is written before the result is checked, so it appears even
            // when some packages failed.
            console.Out.WriteLine(Resources.DownloadFinished);
            
            if (!ok)
            {
                return -1;
            }

            return 0;
        }

        private async Task<bool> DownloadPackages(List<GuidAndVersion> downloadList, IPackageRepository repository, RepositoryProgress progress, string targetDirectory)
        {
            // A failing package is logged and recorded and the loop moves on, so every package in
            // the list is attempted.
            List<GuidAndVersion> failed = new List<GuidAndVersion>();

            foreach (GuidAndVersion package in downloadList)
            {
                try
                {
                    // Set before the fetch so that stage messages and the error below name this
                    // package.
                    _currentAddOn = package;
                    var packageId = new ArtifactId<PackageKey, SemanticVersion>(new PackageKey() { Id = package.Guid }, new SemanticVersion(package.Version.ToString()));

                    await _packageRepositoryProvider.GetPackage(repository, packageId, progress, CancellationToken.None, false, targetDirectory);
                }
                catch (IOException)
                {
                    // Ignore io exception as it might result from a running installation trying to replace custom server
                }
                catch
                {
                    _console!.Error.WriteLine(string.Format(Resources.FailedToDownload_0_, _currentAddOn.Guid));
                    failed.Add(package);
                }
            }

            // True only when no package raised a non-IO exception; packages that hit an
            // IOException count as success.
            return !failed.Any();
        }

        [ExcludeFromCodeCoverage]
        private void ProgressInfoHandler(RepositoryProgressInfo info)
        {
        }

        private void StageHandler(ProgressStage stage)
        {
            if (stage != ProgressStage.None)
            {
                // Writes one line per reported stage, naming the stage and the add-on Guid, while
                // ProgressStage.None is not reported.
                _console?.Out.WriteLine($"{stage} of {_currentAddOn.Guid}.");
            }
        }

        private bool ArgumentsCheck(string targetDirectory, List<GuidAndVersion> packages, string? location, string? channel, IConsole console)
        {
            // Exactly one of --location and --packageIds must be given: both empty or both set
            // fails, while packageIds with no location, or a location with no packageIds, passes.
            if ((!packages.Any() && string.IsNullOrWhiteSpace(location)) || (packages.Any() && !string.IsNullOrWhiteSpace(location)))
            {
                console.Error.Write(string.Format(Resources.SwitchesMutualExclusiveError, "--location", "--packageIds"));
                return false;
            }

            if (string.IsNullOrEmpty(targetDirectory))
            {
                console.Error.Write(string.Format(Resources.RequiredOption_0_NotSet, "--targetDirectory"));
                return false;
            }

            if (!string.IsNullOrEmpty(channel) && _packageRepositoryProvider[channel]==null)
            {
                console.Error.Write(string.Format(Resources.Repository_0_DoesNotExist, channel));
                return false;
            }

            return true;
        }
    }
}
