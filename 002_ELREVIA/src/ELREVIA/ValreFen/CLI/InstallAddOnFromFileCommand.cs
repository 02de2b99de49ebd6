/*
 * Checks the installation and the source file, then copies the file to a local temp folder. It
 * reads the copy's manifest to find the installed add-on with the same key and runs the
 * update-mode check against it. The copy is then installed through the package manager, optionally
 * with a user environment variables file. The temp folder is cleaned once the copy exists, whether
 * the command succeeds, is refused or throws.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to install one add-on package file into all profiles of an installation.
    /// </summary>
    public sealed class InstallAddOnFromFileCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IShellService _shellService;
        private readonly ILocalPackageHandler _localPackageHandler;
        private readonly IPackageManagerService _packageManagerService;
        private readonly IPackageDBContext _packageDbContext;

        public InstallAddOnFromFileCommand(IInstallationTarget installationTarget, IShellService shellService,
            ILocalPackageHandler localPackageHandler, IPackageManagerService packageManagerService, IPackageDBContext packageDbContext)
            : base(Constants.InstallAddOnFromFileSwitch, Resources.InstallAddOnFromFileSwitchDescription)
        {
            _installationTarget = installationTarget;
            _shellService = shellService;
            _localPackageHandler = localPackageHandler;
            _packageManagerService = packageManagerService;
            _packageDbContext = packageDbContext;

            AddOption(new Option<FileInfo>(Constants.SourceFileOption, Resources.AddOnSourceFileOptionDescription) { IsRequired = true });
            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new Option<FileInfo>(Constants.UserEnvironmentVariablesFile));
            AddOption(new UpdateModeOption());

            Handler = CommandHandler.Create<InstallAddOnFromFileCommandParameters>(InstallAddOnFromFileAsync);
        }

        /// <summary>
        /// 0 when the package manager installed the file, -1 otherwise; the reason of a refused
        /// install goes to the error stream.
        /// </summary>
        public async Task<int> InstallAddOnFromFileAsync(InstallAddOnFromFileCommandParameters args)
        {
            var console = args.Console;
            var installation = Common.GetInstallation(_installationTarget, args.Location, console);
            if (installation is null)
            {
                return -1;
            }

            // The property pattern fails both for a missing option and for a file that does not
            // exist. For a null file the message gets no path.
            if (args.SourceFile is not { Exists: true })
            {
                console.Error.Write(string.Format(Resources.Error_FileOrFolder_0_DoesNotExist, args.SourceFile?.FullName));
                return -1;
            }

            // Later steps work on this local copy, not on the source path.
            var packageFile = _shellService.CopyNetworkFileToTemp(args.SourceFile, IShellService.TempDirectoryLocalCopy);
            try
            {
                // The installed add-on with the package's key decides whether the update suits the mode.
                var manifest = _localPackageHandler.GetLocalPackageManifest(packageFile.FullName);
                // Without a readable manifest no installed add-on is found, and the mode check
                // runs with null.
                var installed = manifest == null ? null : installation.AddOns.Where(a => a.Package.Key.Equals(manifest.Key)).OnlyHighestVersions().FirstOrDefault();
                if (!Common.CheckUpdateForUpdateMode(installation, installed, args.UpdateMode ?? installation.Settings.UpdateMode, _packageDbContext, _localPackageHandler, packageFile.FullName, console))
                {
                    return -1;
                }

                var result = await _packageManagerService.InstallPackage(installation, null, packageFile.FullName, true, null, null, args.UserVariables?.FullName, CancellationToken.None);
                return result ? 0 : -1;
            }
            catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
            {
                console.Error.Write(exception.Message);
                return -1;
            }
            finally
            {
                // This runs after every path through the try block, including the early return
                // after a failed mode check.
                _shellService.CleanupTemp(IShellService.TempDirectoryLocalCopy);
            }
        }
    }

    /// <summary>
    /// Options are bound onto these properties by name, and Console receives the injected IConsole.
    /// </summary>
    public sealed class InstallAddOnFromFileCommandParameters
    {
        public FileInfo SourceFile { get; set; }
        public string Location { get; set; }
        public FileInfo UserVariables { get; set; }
        public UpdateMode.Mode? UpdateMode { get; set; }
        public IConsole Console { get; set; }
    }
}
