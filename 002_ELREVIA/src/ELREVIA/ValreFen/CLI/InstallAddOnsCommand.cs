/*
 * Installs add-ons into one existing installation, taking them either from a folder of .package
 * files or from an exported add-on configuration file, with packages drawn from a named channel.
 * The handler checks that exactly one of folder and file is given and that the channel resolves to
 * a repository. It then looks up the installation, awaits a package manager self-update for it,
 * and branches to HandleFolder or HandleFile. Both branches build a list of PackageInfo entries
 * for PerformInstallation, which resolves dependencies, downloads what is still missing, checks
 * installability and runs a silent install with progress output. Failures write to the error
 * stream and return -1; success returns 0.
 */
using System.CommandLine;
using System.CommandLine.IO;
using System.CommandLine.Invocation;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to install add-ons.
    /// </summary>
    public class InstallAddOnsCommand : Command
    {
        private readonly Config _config;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly ILocalPackageHandler _localPackageHandler;
        private readonly IPackageManagerService _packageManagerService;
        private readonly IInstallationTarget _installationTarget;
        private readonly IPackageManagerSelfUpdater _packageManagerSelfUpdater;
        private readonly IInstallationImportExport _importExport;

        public InstallAddOnsCommand(IPackageRepositoryProvider packageRepositoryProvider, ILocalPackageHandler localPackageHandler, IPackageManagerService packageManagerService, IInstallationTarget installationTarget, ISettingsProvider settingsProvider, IPackageManagerSelfUpdater packageManagerSelfUpdater, IInstallationImportExport importExport) : base("--installAddOns", Resources.InstallAddOnsSwitchDescription)
        {
            _config = settingsProvider.GetConfig();
            _packageRepositoryProvider = packageRepositoryProvider;
            _localPackageHandler = localPackageHandler;
            _packageManagerService = packageManagerService;
            _installationTarget = installationTarget;
            _packageManagerSelfUpdater = packageManagerSelfUpdater;
            _importExport = importExport;

            // Folder and file are both optional to the parser because the rule is that exactly one
            // of them is set, which InstallAddOnsAsync checks itself.
            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new InFolderOption(Resources.InstallAddOnsInFolderOptionDescription) { IsRequired = false });
            AddOption(new InFileOption(Resources.InstallAddOnsInFileOption) { IsRequired = false });
            AddOption(new ChannelOption { IsRequired = true });
            AddOption(new HideInUIOption());
            AddOption(new HideReferencesInUIOption());

            Handler = CommandHandler.Create<InstallAddOnsCommandParameters>(InstallAddOnsAsync);
        }

        /// <summary>
        /// Filled by the handler binding; IsFolder and IsFile treat null and empty strings alike as
        /// unset.
        /// </summary>
        public class InstallAddOnsCommandParameters
        {
            public string Location { get; set; }
            public string Folder { get; set; }
            public string File { get; set; }
            public string Channel { get; set; }
            public IConsole Console { get; set; }
            public bool HideInUI { get; set; }
            public bool HideReferencesInUI { get; set; }

            public bool IsFolder => !string.IsNullOrEmpty(Folder);
            public bool IsFile => !string.IsNullOrEmpty(File);
        }

        private async Task<int> InstallAddOnsAsync(InstallAddOnsCommandParameters args)
        {
            // Both folder and file set, or neither set, writes an error and returns -1 before any
            // repository or installation work.
            if (args.IsFolder)
            {
                if (args.IsFile)
                {
                    args.Console.Error.Write(string.Format(Resources.IfOption_0_ThenNot_1_Multi, "--folder", "--file"));
                    return -1;
                }
            }
            else
            {
                if (!args.IsFile)
                {
                    args.Console.Error.Write(string.Format(Resources.Either_0_or_1_HasToBeSet_Multi, "--file", "--folder"));
                    return -1;
                }
            }

            // Check if channel exists
            var repository = _packageRepositoryProvider[args.Channel];
            // The indexer yields null for an unknown channel name. Later methods index the
            // provider with the same name again and depend on this check having passed.
            if (repository is null)
            {
                args.Console.Error.Write(string.Format(Resources.Channel0NotKnown, args.Channel));
                return -1;
            }

            var installation = Common.GetInstallation(_installationTarget, args.Location, args.Console);
            // The self-update is awaited to completion before either branch reads or installs any
            // package.
            await _packageManagerSelfUpdater.UpdatePackageManager([installation]).WhenAllCompleted();

            // Only an existing directory (folder mode) or an existing file (file mode) reaches a
            // handler; everything else falls through to the diagnostics below.
            if (args.IsFolder)
            {
                if (Directory.Exists(args.Folder))
                {
                    return await HandleFolder(args, installation);
                }
            }
            else if (System.IO.File.Exists(args.File))
            {
                return await HandleFile(args, installation);
            }

            // FileInfo.Exists is true only for a regular file. A folder argument that names a file
            // therefore sets shouldBeFolderButIsNot, and a file argument that names a directory
            // sets shouldBeFileButIsNot. Example: --folder pointing at an existing file reports
            // that the path is a file but should be a folder.
            var folderOrFileSystemInfo = new FileInfo(args.Folder ?? args.File);
            var exists = folderOrFileSystemInfo.Exists;
            var shouldBeFolderButIsNot = exists && args.IsFolder;
            var shouldBeFileButIsNot = Directory.Exists(args.Folder ?? args.File) && args.IsFile;

            if (shouldBeFileButIsNot || shouldBeFolderButIsNot)
            {
                PrintError(args, shouldBeFolderButIsNot);
                return -1;
            }

            args.Console.Error.Write(string.Format(Resources.Error_FileOrFolder_0_DoesNotExist, args.Folder ?? args.File));
            return -1;
        }

        /// <summary>
        /// The flag fixes the order of the two words: true reports the path as a file that should
        /// be a folder, false as a folder that should be a file.
        /// </summary>
        private void PrintError(InstallAddOnsCommandParameters args, bool shouldBeFolderButIsNot)
        {
            args.Console.Error.Write(string.Format(Resources.Error0_IsA_1_ButShouldBeA_2, args.Folder ?? args.File, shouldBeFolderButIsNot ? Resources.File : Resources.Folder, shouldBeFolderButIsNot ? Resources.Folder : Resources.File));
        }

        /// <summary>
        /// Maps each imported entry to the channel's package for the same key and version, stopping
        /// with -1 at the first entry the channel cannot resolve.
        /// </summary>
        private async Task<int> HandleFile(InstallAddOnsCommandParameters args, Installation installation)
        {
            var packageInfos = _importExport.ImportAddOnConfiguration(args.File).ToList();
            var resolvedPackageInfos = new List<PackageInfo>();

            foreach (var info in packageInfos)
            {
                var resolvedPackageInfo = await _packageRepositoryProvider.GetAddOn(_packageRepositoryProvider[args.Channel], info.Key, info.Version);

                if (resolvedPackageInfo is null)
                {
                    args.Console.Error.Write(string.Format(Resources.FailedToDownload_0_, info.Name));
                    return -1;
                }

                resolvedPackageInfos.Add(new PackageInfo(resolvedPackageInfo) { HideInUI = args.HideInUI });
            }

            // Only entries not marked Downloadable are fetched here; Downloadable ones keep their
            // state and are fetched in PerformInstallation. Each fetched entry gets a local path
            // and is marked Available; an entry without a local path aborts the run.
            foreach (var info in resolvedPackageInfos.Where(r => r.Status.Availability != PackageAvailability.Downloadable))
            {
                var path = await _packageRepositoryProvider.GetPackage(_packageRepositoryProvider[args.Channel], info);
                if (string.IsNullOrEmpty(path))
                {
                    args.Console.Error.Write(string.Format(Resources.FailedToDownload_0_, $"{info.Name} - {info.Version}"));
                    return -1;
                }
                info.Path = path;
                info.Status.Availability = PackageAvailability.Available;
            }

            // An empty configuration returns -1 without installing anything.
            return resolvedPackageInfos.Count == 0 ? -1 : await PerformInstallation(installation, resolvedPackageInfos, args.Console, args.Channel, args.HideReferencesInUI);
        }

        /// <summary>
        /// Takes only *.package files directly in the folder, not in subfolders. Each entry gets
        /// its full path and status Available, so PerformInstallation does not download it.
        /// </summary>
        private async Task<int> HandleFolder(InstallAddOnsCommandParameters args, Installation installation)
        {
            var packageFiles = Directory.GetFiles(args.Folder, "*.package", SearchOption.TopDirectoryOnly).ToList();

            var packages = new List<PackageInfo>();

            foreach (var packageFile in packageFiles)
            {
                var fileInfo = new FileInfo(packageFile);
                var manifest = _localPackageHandler.GetLocalPackageManifest(packageFile);

                // This temporary PackageInfo only serves the 64-bit compatibility query; the entry
                // actually added is rebuilt with that answer.
                var dummyPackageInfo = new PackageInfo(manifest);

                if (_config.NoInstall(manifest.Key.Id, manifest.Key.Id2))
                {
                    // Skip if we shouldn't install it because of the config
                    continue;
                }

                packages.Add(new PackageInfo(manifest, _localPackageHandler.IsLocalPackage64BitCompatible(dummyPackageInfo))
                {
                    Path = fileInfo.FullName,
                    HideInUI = args.HideInUI,
                    Status = { Availability = PackageAvailability.Available }
                });
            }
            // A folder with no .package files, or with all of them skipped by the configuration,
            // returns -1.
            return packages.Count == 0 ? -1 : await PerformInstallation(installation, packages, args.Console, args.Channel, args.HideReferencesInUI);
        }

        /// <summary>
        /// Final stage shared by both branches. It changes the caller's list in place, setting path
        /// and availability on entries before handing them to the package manager.
        /// </summary>
        private async Task<int> PerformInstallation(Installation installation, List<PackageInfo> packageInfos, IConsole console, string channel, bool hideReferencesInUI)
        {
            var installationDictionary = installation.CreatePackageDictionary();

            await _packageRepositoryProvider.ResolveAllDependenciesAsync(
                _packageRepositoryProvider[channel],
                _localPackageHandler,
                packageInfos,
                installationDictionary,
                hideInUI: hideReferencesInUI);

            // Any entry not yet Available at this point, such as one HandleFile left Downloadable,
            // is fetched from the channel. An empty path and a missing repository artifact both
            // end the run with the same download-failed message and -1.
            foreach (var info in packageInfos.Where((info) => info.Status.Availability != PackageAvailability.Available))
            {
                try
                {
                    var file = await _packageRepositoryProvider.GetPackage(
                        _packageRepositoryProvider[channel],
                        info);

                    if (string.IsNullOrEmpty(file))
                    {
                        console.Error.Write(string.Format(Resources.FailedToDownload_0_, $"{info.Name} - {info.Version}"));
                        return -1;
                    }

                    info.Path = file;
                    info.Status.Availability = PackageAvailability.Available;
                }
                catch (Deployment.Repository.RepositoryNoSuchArtifactException)
                {
                    console.Error.Write(string.Format(Resources.FailedToDownload_0_, $"{info.Name} - {info.Version}"));
                    return -1;
                }
            }

            var errorMessages = new List<string>();
            // The service collects its reasons in errorMessages; the version callback ignores its
            // argument and reports the installation's own package manager version.
            var decision = await _packageManagerService.CanPackagesBeInstalled(
                installation,
                packageInfos,
                errorMessages,
                _ => Task.FromResult(installation.GetPackageManagerVersion()),
                true);

            // On refusal the collected reasons are written under an Error: heading, one per line,
            // and nothing is installed.
            if (!decision)
            {
                var stringBuilder = new System.Text.StringBuilder();
                stringBuilder.AppendLine("Error:");
                stringBuilder.AppendJoin(Environment.NewLine, errorMessages);

                console.Error.Write(stringBuilder.ToString());
                return -1;
            }

            var packagesDone = 0;

            var progress = new Progress<TorlaRix.PackageEngine.IPackageInstallProgress>((p) =>
            {
                // Only the first progress entry of each report is examined; a report with no entry
                // or a blank name prints nothing.
                var data = p.ProgressData.FirstOrDefault();

                if (string.IsNullOrWhiteSpace(data?.Name))
                {
                    return;
                }

                // A report is tied to a package when its name contains that package's path
                // (case-insensitive), and only paths that exist on disk are tried. The counter
                // grows per matching report. Example: with three packages, the first match prints
                // 1 of 3 followed by the package file name without extension.
                var package = packageInfos.FirstOrDefault((pi) => File.Exists(pi.Path) && data.Name.Contains(pi.Path, StringComparison.CurrentCultureIgnoreCase));

                if (package is null)
                {
                    return;
                }

                var name = Path.GetFileNameWithoutExtension(package.Path);

                console.Out.WriteLine(string.Format(Resources.InstallingAddOn_0_of_1_2, ++packagesDone, packageInfos.Count, name));
            });

            // Installs every entry silently with the progress callback for output; the boolean
            // outcome becomes 0 or -1.
            bool result = await _packageManagerService.InstallPackages(
                installation.Info,
                packageInfos,
                silent: true,
                progress: progress);

            return result ? 0 : -1;
        }
    }
}
