/*
 * Turns an existing installation into a sandbox in an empty folder, then installs add-on packages
 * listed in an optional configuration file. The handler first copies the console and cancellation
 * token into fields, because the helpers use them. It then validates the arguments, creates the
 * sandbox through the sandbox service, records the target folder in the settings, finds the new
 * sandbox installation and installs the packages into it. The exit code is 0 only when every step
 * succeeds; anything else gives 1.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ValreFen.CLI;
using ELREVIA.Installer;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Sandbox;

namespace ELREVIA.ValreFen.CLI
{
    public class CreateSandboxFromInstallationCommand : CreateSandboxBaseCommand
    {
        private readonly ISandBoxService _sandBoxService;
        private readonly IInstallationTarget _installationTarget;
        /// <summary>
        /// Set at the start of each CreateSandbox run; CheckArguments and HandleInstallation read
        /// them, so they must be assigned before those calls.
        /// </summary>
        private IConsole _console;
        private CancellationToken _cancellationToken;

        public CreateSandboxFromInstallationCommand(
            ISettingsProvider settingsProvider,
            IPackageRepositoryProvider packageRepositoryProvider,
            ISetupRepositoryProvider setupRepositoryProvider,
            IInstallerService installerService,
            IInstallationImportExport installationImportExport,
            ISandBoxService sandBoxService,
            IInstallationTarget installationTarget,
            IEnumerable<IInstallationProvider> installationProviders
        ) : base(settingsProvider, setupRepositoryProvider, installerService, packageRepositoryProvider, installationImportExport, installationProviders, "--createSandboxFromInstallation", Resources.CreateSandboxInstallationSwitchDescription)
        {
            _sandBoxService = sandBoxService;
            _installationTarget = installationTarget;

            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new TargetDirectoryOption { IsRequired = true });
            AddOption(new InstallationConfigurationOption());
            AddOption(new AddOnChannelOption());
            AddOption(new ChannelOption());
            // The library fills CreateSandboxFromInstallationCommandParameters from the parsed
            // options, the console and the cancellation token.
            Handler = CommandHandler.Create<CreateSandboxFromInstallationCommandParameters>(CreateSandbox);
        }

        /// <summary>
        /// Cancellation is only checked between steps, so a step already running finishes before
        /// the command returns 1.
        /// </summary>
        private async Task<int> CreateSandbox(CreateSandboxFromInstallationCommandParameters commandParameters)
        {
            _cancellationToken = commandParameters.CancellationToken;
            _console = commandParameters.Console;
            // Check needed parameters 
            if (!CheckArguments(commandParameters, out var packageInfos))
                return 1;
            if (_cancellationToken.IsCancellationRequested)
                return 1;
            try
            {
                var success = HandleInstallation(commandParameters.Location, commandParameters.TargetDirectory);
                if (!success)
                    return 1;
            }
            catch (Exception ex)
            {
                StandardStreamWriter.WriteLine(_console.Error, Resources.ErrorFailedCreateSandbox);
                StandardStreamWriter.WriteLine(_console.Error, ex.Message);
                return 1;
            }
            if (_cancellationToken.IsCancellationRequested)
                return 1;
            // The target is added to the settings' sandbox list before the installation lookup, so
            // it stays listed even if the lookup or the package install then fails.
            SettingsProvider.UpdateSettings(settings =>
            {
                settings.Sandboxes.Add(commandParameters.TargetDirectory);
                return true;
            });
            // A prefix match on the additional root directory; for example, target C:\Sb matches a
            // root of C:\Sb\Data.
            var installation = _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.Info.AdditionalRootDirectory.StartsWith(commandParameters.TargetDirectory));
            if (installation == null)
                return 1;
            if (_cancellationToken.IsCancellationRequested)
                return 1;
            var result = await InstallPackages(installation, packageInfos, commandParameters.Channel, commandParameters.AddOnChannel, _console, _cancellationToken);
            return !result ? 1 : 0;
        }

        /// <summary>
        /// Checks the location, the target directory and then the configuration, stopping at the
        /// first failure. The product starts as null, so no version mismatch can be reported here.
        /// </summary>
        private bool CheckArguments(CreateSandboxFromInstallationCommandParameters commandParameters, out List<PackageInfo> packageInfos)
        {
            var isValid = CheckLocationParameter(commandParameters);
            if (!isValid)
            {
                packageInfos = null;
                return false;
            }

            isValid = CheckTargetDirectory(commandParameters.TargetDirectory, _console);
            if (!isValid)
            {
                packageInfos = null;
                return false;
            }

            IProductId product = null;
            isValid = CheckInstallationConfigurationParameter(commandParameters.InstallationConfiguration?.FullName, _console, ref product, out packageInfos);
            if (!isValid)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The sandbox service can return a message even when it succeeds. That message goes to
        /// standard output on success and to the error stream on failure. Exceptions are left for
        /// CreateSandbox to catch.
        /// </summary>
        private bool HandleInstallation(string installationLocation, string sandboxDirectory)
        {
            var installation = _installationTarget.GetDefaultInstallationFromPath(installationLocation);

            var result = _sandBoxService.CreateSandbox(installation, sandboxDirectory, out var error, cancellationToken: _cancellationToken);
            if (!result && !string.IsNullOrEmpty(error))
            {
                StandardStreamWriter.WriteLine(_console.Error, error);
            }
            else if (!string.IsNullOrEmpty(error))
            {
                StandardStreamWriter.WriteLine(_console.Out, error);
            }
            return result;
        }

        /// <summary>
        /// Fails when no default installation is found at the location, or when the service says it
        /// can't be converted. Only the second case writes a message here.
        /// </summary>
        private bool CheckLocationParameter(CreateSandboxFromInstallationCommandParameters commandParameters)
        {
            var installation = Common.GetDefaultInstallation(_installationTarget, commandParameters.Location, commandParameters.Console);
            if (installation == null)
            {
                return false;
            }

            var convertResult = _sandBoxService.CanConvert(installation.Info);
            if (!convertResult)
            {
                commandParameters.Console.Error.Write(string.Format(Resources.Error_CanNotConvertToSandboxDueProductOrVersion, commandParameters.Location));
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Location is the path handed to GetDefaultInstallationFromPath; TargetDirectory is the empty
    /// folder that receives the sandbox.
    /// </summary>
    public class CreateSandboxFromInstallationCommandParameters
    {
        public string Location { get; init; }

        public string TargetDirectory { get; init; }

        public FileInfo InstallationConfiguration { get; init; }

        public string AddOnChannel { get; init; }

        public string Channel { get; init; }

        public IConsole Console { get; init; }

        public CancellationToken CancellationToken { get; init; }
    }
}
