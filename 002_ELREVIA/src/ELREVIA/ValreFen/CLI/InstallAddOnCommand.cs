/*
 * Resolves an installation, a channel and that channel's package repository. It then picks the
 * requested or newest add-on version and fetches its metadata. Next it updates the package
 * manager, downloads the package and checks the update mode against the installed copy. With
 * --installReferences it resolves and downloads the references. Finally it asks the package
 * manager whether the whole list can be installed and installs it silently, printing one line per
 * matching progress report. Every PackageInfo in the shared packages list must have a local file
 * path before validation and install. Any step that fails returns -1 at once.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to install one add-on from a channel into an installation: the given version or
    /// else the newest, optionally with its references.
    /// </summary>
    public sealed class InstallAddOnCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly ILocalPackageHandler _localPackageHandler;
        private readonly IPackageManagerService _packageManagerService;
        private readonly IPackageManagerSelfUpdater _packageManagerSelfUpdater;
        private readonly IPackageDBContext _packageDbContext;

        public InstallAddOnCommand(IInstallationTarget installationTarget, IPackageRepositoryProvider packageRepositoryProvider,
            ILocalPackageHandler localPackageHandler, IPackageManagerService packageManagerService,
            IPackageManagerSelfUpdater packageManagerSelfUpdater, IPackageDBContext packageDbContext)
            : base(Constants.InstallAddOnSwitch, Resources.InstallAddOnSwitchDescription)
        {
            _installationTarget = installationTarget;
            _packageRepositoryProvider = packageRepositoryProvider;
            _localPackageHandler = localPackageHandler;
            _packageManagerService = packageManagerService;
            _packageManagerSelfUpdater = packageManagerSelfUpdater;
            _packageDbContext = packageDbContext;

            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new AddOnKeyOption { IsRequired = true });
            AddOption(new AddOnVersionOption());
            AddOption(new ChannelOption());
            AddOption(new UpdateModeOption());
            AddOption(new InstallReferencesOption());

            Handler = CommandHandler.Create<InstallAddOnCommandParameters>(InstallAddOnAsync);
        }

        /// <summary>
        /// 0 when the package manager installed the add-on, -1 on any failure before or during the
        /// install.
        /// </summary>
        public async Task<int> InstallAddOnAsync(InstallAddOnCommandParameters args)
        {
            var console = args.Console;
            var installation = Common.GetInstallation(_installationTarget, args.Location, console);
            if (installation is null)
            {
                return -1;
            }

            // An absent or empty channel falls back to the installation's add-on channel, unlike
            // add-on discovery, which uses the global settings.
            var channel = string.IsNullOrEmpty(args.Channel) ? installation.Settings.AddOnChannel ?? string.Empty : args.Channel;
            var repository = _packageRepositoryProvider[channel];
            if (repository is null)
            {
                console.Error.Write(string.Format(Resources.Channel0NotKnown, channel));
                return -1;
            }

            var key = Common.ParsePackageKey(args.Id);
            SemanticVersion? version = null;
            // A null version means the newest is wanted. Text that does not parse as a semantic
            // version ends the command.
            if (args.Version != null && !SemanticVersion.TryParse(args.Version, out version))
            {
                console.Error.Write(Resources.InvalidPackageVersionError);
                return -1;
            }

            // This runs only when no version was given. It takes the highest version by the
            // repository's comparer, or null when the key has no versions, which skips GetAddOn
            // below.
            version ??= (await repository.EnumerateVersions(key).ToList())
                .Select(id => id.Version)
                .OrderByDescending(v => v, repository.ArtifactHandler.VersionComparer)
                .FirstOrDefault();

            var addOn = version == null ? null : await _packageRepositoryProvider.GetAddOn(repository, key, version);
            if (addOn == null)
            {
                // The message shows the id and the version text as given on the command line.
                console.Error.Write(string.Format(Resources.FailedToDownload_0_, $"{args.Id} - {args.Version}"));
                return -1;
            }

            // The package manager is updated and all of its work awaited before anything is
            // downloaded.
            await _packageManagerSelfUpdater.UpdatePackageManager(installation).WhenAllCompleted();

            var package = new PackageInfo(addOn);
            // The list starts with the requested add-on; referenced packages are checked and
            // installed from the same list.
            var packages = new List<PackageInfo> { package };
            if (!await Download(repository, package, console))
            {
                return -1;
            }

            // The installed add-on with the same key decides whether the update suits the mode.
            var installed = installation.AddOns.Where(a => a.Package.Key.Equals(addOn.Package.Key)).OnlyHighestVersions().FirstOrDefault();
            // An explicit --updateMode overrides the installation's mode. The check reads
            // package.Path, so the download must come first.
            if (!Common.CheckUpdateForUpdateMode(installation, installed, args.UpdateMode ?? installation.Settings.UpdateMode, _packageDbContext, _localPackageHandler, package.Path, console))
            {
                return -1;
            }

            if (args.InstallReferences)
            {
                // Dependencies are resolved against the installed packages of the installation,
                // with packages passed in as the working list.
                await _packageRepositoryProvider.ResolveAllDependenciesAsync(repository, _localPackageHandler, packages, installation.CreatePackageDictionary());
                // Entries not yet local are collected, then downloaded one by one. The first
                // failed download stops the command.
                foreach (var reference in packages.Where(p => p.Status.Availability != PackageAvailability.Local).ToList())
                {
                    if (!await Download(repository, reference, console))
                    {
                        return -1;
                    }
                }
            }

            var errorMessages = new List<string>();
            // The callback reports the installation's current package manager version. On refusal
            // errorMessages holds the reasons, joined one per line below.
            if (!await _packageManagerService.CanPackagesBeInstalled(installation, packages, errorMessages, _ => Task.FromResult(installation.GetPackageManagerVersion()), true))
            {
                console.Error.Write("Error:" + Environment.NewLine + string.Join(Environment.NewLine, errorMessages));
                return -1;
            }

            // Counts progress reports that match a package, numbering the printed lines.
            var done = 0;
            var progress = new Progress<TorlaRix.PackageEngine.IPackageInstallProgress>(p =>
            {
                var name = p.ProgressData.FirstOrDefault()?.Name;
                // A report matches a package when its name contains that package's file path,
                // ignoring case.
                var current = string.IsNullOrWhiteSpace(name) ? null : packages.FirstOrDefault(pi => name.Contains(pi.Path, StringComparison.CurrentCultureIgnoreCase));
                if (current != null)
                {
                    // For the second matching report of three packages this prints 2 of 3 and the
                    // file name without extension.
                    console.Out.WriteLine(string.Format(Resources.InstallingAddOn_0_of_1_2, ++done, packages.Count, System.IO.Path.GetFileNameWithoutExtension(current.Path)));
                }
            });

            // The install runs silently and its boolean result maps to 0 or -1.
            return await _packageManagerService.InstallPackages(installation.Info, packages, silent: true, progress: progress) ? 0 : -1;
        }

        /// <summary>
        /// Fetches the package file from the repository; false (reported) when it can't be had.
        /// </summary>
        private async Task<bool> Download(IPackageRepository repository, PackageInfo package, IConsole console)
        {
            // A missing artifact is treated like an empty path; other exceptions from the download
            // propagate to the caller.
            try
            {
                package.Path = await _packageRepositoryProvider.GetPackage(repository, package);
            }
            catch (RepositoryNoSuchArtifactException)
            {
                package.Path = null;
            }

            if (string.IsNullOrEmpty(package.Path))
            {
                console.Error.Write(string.Format(Resources.FailedToDownload_0_, $"{package.Name} - {package.Version}"));
                return false;
            }

            // IPackageManagerService.InstallPackages takes only packages whose file is marked Local.
            package.Status.Availability = PackageAvailability.Local;
            return true;
        }
    }

    /// <summary>
    /// Options are bound onto these properties by name. Console receives the IConsole that
    /// System.CommandLine injects.
    /// </summary>
    public sealed class InstallAddOnCommandParameters
    {
        public string Location { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string Channel { get; set; }
        /// <summary>
        /// Null means the installation's own update mode applies.
        /// </summary>
        public UpdateMode.Mode? UpdateMode { get; set; }
        public bool InstallReferences { get; set; }
        public IConsole Console { get; set; }
    }
}
