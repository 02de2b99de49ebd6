/*
 * A command-line command that installs a product from a setup file on disk or on a network share.
 * The handler first copies the file to a local temp folder and derives the product id from the
 * executable's own name and version, or else from its file name. It refuses a second non-modular
 * installation of the same product, creates the destination folder when needed, runs the setup and
 * then updates the new installation's package manager. The finally block removes the temp copy
 * whatever the outcome.
 */
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Creates an installation from a local setup file instead of a repository channel.
    /// </summary>
    public sealed class CreateInstallationFromFileCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IShellService _shellService;
        private readonly IPackageManagerSelfUpdater _packageManagerSelfUpdater;
        private readonly IEnumerable<IInstallationProvider> _installationProviders;
        private readonly IEnumerable<IExecutableHandlerProvider> _executableHandlerProviders;

        public CreateInstallationFromFileCommand(IInstallationTarget installationTarget, IShellService shellService,
            IPackageManagerSelfUpdater packageManagerSelfUpdater, IEnumerable<IInstallationProvider> installationProviders,
            IEnumerable<IExecutableHandlerProvider> executableHandlerProviders)
            : base(Constants.CreateInstallationFromFileSwitch, Resources.CreateInstallationFromFileDescription)
        {
            _installationTarget = installationTarget;
            _shellService = shellService;
            _packageManagerSelfUpdater = packageManagerSelfUpdater;
            _installationProviders = installationProviders;
            _executableHandlerProviders = executableHandlerProviders;

            // Marked as required, so the parser rejects a call without it before the handler runs.
            AddOption(new Option<FileInfo>(Constants.SourceFileOption, Resources.SetupSourceFileOptionDescription) { IsRequired = true });
            AddOption(new DestinationFolderOption());
            AddOption(new InteractiveOption());
            AddOption(new Option<bool>(Constants.NoAdditionalFolderOption, Resources.NoAdditionalFolderOptionDescription));

            Handler = CommandHandler.Create<CreateInstallationFromFileCommandParameters>(CreateInstallationFromFileAsync);
        }

        /// <summary>
        /// 0 when the setup ran and the package manager of the new installation is current, -1
        /// otherwise.
        /// </summary>
        public async Task<int> CreateInstallationFromFileAsync(CreateInstallationFromFileCommandParameters args)
        {
            // The pattern catches both a missing option value and a path that does not exist.
            if (args.SourceFile is not { Exists: true })
            {
                args.Console.Error.Write(string.Format(Resources.Error_FileOrFolder_0_DoesNotExist, args.SourceFile?.FullName));
                return -1;
            }

            // The setup runs from a local copy; every return after this line passes through the
            // finally block that clears this temp folder.
            var setup = _shellService.CopyNetworkFileToTemp(args.SourceFile, IShellService.TempDirectoryLocalCopy);
            try
            {
                var productId = GetProductId(setup);
                if (productId == null)
                {
                    args.Console.Error.Write(string.Format(Resources.CouldNotParseProductId, setup.Name));
                    return -1;
                }

                // Only non-modular products are blocked: a modular product may be installed next
                // to an existing one with the same id.
                if (_installationTarget.GetLocalInstallations().Any(i => i.ProductId.Equals(productId) && !productId.IsModular))
                {
                    args.Console.Error.Write(Resources.InstallationAlreadyExistsError);
                    return -1;
                }

                var destination = args.DestinationFolder?.FullName;
                // The folder is created here only in non-interactive runs; interactive runs pass
                // the path on unchanged. A failure to create it ends with -1.
                if (destination != null && !args.Interactive && !Directory.Exists(destination))
                {
                    try
                    {
                        Directory.CreateDirectory(destination);
                    }
                    catch
                    {
                        args.Console.Error.Write(string.Format(Resources.Directory0CouldNotBeCreated, destination));
                        return -1;
                    }
                }

                // --noAdditionalFolder turns a modular product into a plain install; a non-modular
                // product stays non-modular whatever the option says.
                var isModular = productId.IsModular && !args.NoAdditionalFolder;
                // The silent flag is the inverse of --interactive.
                if (!await _installationTarget.InstallAsync(setup.FullName, isModular, destination, !args.Interactive, productId: productId))
                {
                    return -1;
                }

                // The list is read again to find the installation just made; the first one with
                // the same product id is taken.
                var installed = _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.ProductId.Equals(productId));
                // Success is reported only after the package manager update is awaited; a missing
                // installation or a false result gives -1.
                if (installed == null || !await _packageManagerSelfUpdater.UpdatePackageManager(installed).WhenAllCompleted())
                {
                    return -1;
                }

                args.Console.Out.Write(Resources.InstalllationCreatedInfo);
                return 0;
            }
            finally
            {
                _shellService.CleanupTemp(IShellService.TempDirectoryLocalCopy);
            }
        }

        /// <summary>
        /// The product comes from the setup's own product name and version, else from its file name
        /// (e.g. "ELREVIA 64 3.5.19.60.exe").
        /// </summary>
        private IProductId? GetProductId(FileInfo setup)
        {
            // DefaultExecutableHandler is appended to the end of the plug-in handler sequence
            // before the executable information is read.
            var info = _executableHandlerProviders.Append(new DefaultExecutableHandler()).GetExecutableInformation(setup.FullName);
            // Name and version are joined with a space and trimmed, so an empty version leaves no
            // trailing blank; a blank name skips this path.
            var fromInfo = string.IsNullOrWhiteSpace(info?.Name) ? null : _installationProviders.ParseProductId($"{info.Name} {info.Version}".Trim());
            return fromInfo ?? _installationProviders.ParseProductId(Path.GetFileNameWithoutExtension(setup.Name));
        }
    }
}
