/*
 * Builds a sandbox for a product id that is not installed locally. It needs elevated rights. The
 * product comes from the ProductId option or from the version in an installation configuration.
 * The product's setup is fetched from the resolved setup channel and installed at the default
 * installation path. That installation is converted into a sandbox in the target folder and then
 * uninstalled. Afterwards the folder is recorded in the settings, and add-on packages from the
 * configuration are installed into the new sandbox. The exit code is 0 only when every step
 * succeeds.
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
using ELREVIA.Installer.Utils;
using Deployment.Repository;
using Deployment.Repository.Setup;
using PackageInfo = ELREVIA.Installer.Models.PackageInfo;

namespace ELREVIA.ValreFen.CLI
{
    public class CreateSandboxFromProductIdCommand : CreateSandboxBaseCommand
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly ISandBoxService _sandBoxService;
        /// <summary>
        /// Copied from the parameters at the start of CreateSandbox; the helper methods read these
        /// fields, so they are only valid during that run.
        /// </summary>
        private IConsole _console;
        private CancellationToken _cancellationToken;
        private readonly IShellService _shellService;

        public CreateSandboxFromProductIdCommand(
            IInstallationTarget installationTarget,
            IEnumerable<IInstallationProvider> installationProviders,
            IInstallationImportExport installationImportExport,
            ISetupRepositoryProvider setupRepositoryProvider,
            IPackageRepositoryProvider packageRepositoryProvider,
            ISettingsProvider settingsProvider,
            ISandBoxService sandBoxService,
            IInstallerService installerService,
            IShellService shellService
        ) : base(settingsProvider, setupRepositoryProvider, installerService, packageRepositoryProvider, installationImportExport, installationProviders, "--createSandboxFromProductId", Resources.CreateSandboxProductIdSwitchDescription)
        {
            _installationTarget = installationTarget;
            _sandBoxService = sandBoxService;
            _shellService = shellService;

            // Only the target directory is required by the parser. A product must still come from
            // ProductId or the configuration, and CheckProductArguments enforces that.
            AddOption(new TargetDirectoryOption { IsRequired = true });
            AddOption(new InstallationConfigurationOption());
            AddOption(new ProductIdOption());
            AddOption(new SetupChannelOption());
            AddOption(new AddOnChannelOption());
            AddOption(new ChannelOption());
            Handler = CommandHandler.Create<CreateSandboxFromProductIdCommandParameters>(CreateSandbox);
        }

        /// <summary>
        /// The elevation check comes first, before any argument is validated. Cancellation is
        /// checked only between steps, and any failure returns 1.
        /// </summary>
        private async Task<int> CreateSandbox(CreateSandboxFromProductIdCommandParameters createSandboxFromProductIdCommandParameters)
        {
            _cancellationToken = createSandboxFromProductIdCommandParameters.CancellationToken;
            _console = createSandboxFromProductIdCommandParameters.Console;
            if (!_shellService.IsElevated())
            {
                StandardStreamWriter.WriteLine(_console.Error, Resources.Error_CommandNeedsElevatedRights);
                return 1;
            }
            if (!CheckProductArguments(createSandboxFromProductIdCommandParameters, out var product, out var packageInfos))
                return 1;
            if (_cancellationToken.IsCancellationRequested)
                return 1;
            try
            {
                var success = await CreateSandboxInternal(createSandboxFromProductIdCommandParameters, product);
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
            // The folder is recorded before the sandbox installation is looked up, so it stays
            // recorded if the lookup or the package install fails.
            SettingsProvider.UpdateSettings(settings =>
            {
                settings.Sandboxes.Add(createSandboxFromProductIdCommandParameters.TargetDirectory);
                return true;
            });
            // A prefix match on the additional root directory; for example, target D:\Box matches
            // a root of D:\Box\Data.
            var installation = _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.Info.AdditionalRootDirectory.StartsWith(createSandboxFromProductIdCommandParameters.TargetDirectory));
            if (installation == null)
                return 1;
            if (_cancellationToken.IsCancellationRequested)
                return 1;
            var result = await InstallPackages(installation, packageInfos, createSandboxFromProductIdCommandParameters.Channel, createSandboxFromProductIdCommandParameters.AddOnChannel, _console, _cancellationToken);
            return !result ? 1 : 0;
        }

        /// <summary>
        /// ValidateSetupChannel has already written its error before throwing, so the exception
        /// only needs to become false here.
        /// </summary>
        private async Task<bool> CreateSandboxInternal(CreateSandboxFromProductIdCommandParameters createSandboxFromProductIdCommandParameters, IProductId product)
        {
            string setupChannel;
            try
            {
                setupChannel = await ValidateSetupChannel(createSandboxFromProductIdCommandParameters.Channel, createSandboxFromProductIdCommandParameters.SetupChannel, _console);
            }
            catch
            {
                return false;
            }
            var success = await HandleProductId(product, setupChannel, createSandboxFromProductIdCommandParameters.TargetDirectory);
            if (!success)
                return false;
            return true;
        }

        /// <summary>
        /// Fetches the setup for the product's setup id from the validated channel's repository. It
        /// installs the product at the default path for its architecture, converts that
        /// installation into the sandbox and then uninstalls it. It returns false without
        /// converting when the install fails.
        /// </summary>
        private async Task<bool> HandleProductId(IProductId product, string setupChannel, string sandboxDirectory)
        {
            var setupRepo = SetupRepositoryProvider[setupChannel];
            product.GetSetupId(out var setupId);
            var setupFile = await SetupRepositoryProvider.GetSetup(setupRepo, setupId, null, _cancellationToken);
            // A product whose Bit is 32 gets the x86 path; any other value gets x64.
            var installationPath = SandboxUtils.DefaultInstallationPath(product, product.Bit == 32 ? Architecture.x86 : Architecture.x64);
            var result = await _installationTarget.InstallAsync(setupFile, product, product.IsModular, installationPath, "Default", true, true, true, true);
            if (!result)
            {
                return false;
            }
            // CheckProductArguments refused product ids that were already installed, so the match
            // by ProductId is the installation just made.
            var installation = _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.ProductId.Equals(product));
            result = _sandBoxService.CreateSandbox(installation, sandboxDirectory, out var sandboxError, cancellationToken: _cancellationToken);
            // A message from the sandbox service goes to the error stream on failure and to
            // standard output on success.
            if (!result && !string.IsNullOrEmpty(sandboxError))
            {
                StandardStreamWriter.WriteLine(_console.Error, sandboxError);
            }
            else if (!string.IsNullOrEmpty(sandboxError))
            {
                StandardStreamWriter.WriteLine(_console.Out, sandboxError);
            }
            // Runs whether or not the sandbox was created, once the install itself succeeded.
            await _installationTarget.Uninstall(installation);
            return result;
        }

        /// <summary>
        /// Checks the target directory, then the optional ProductId option, then the configuration,
        /// which may supply the product. It then refuses a product that is already installed
        /// locally, because HandleProductId picks the installation to convert and uninstall by
        /// product id.
        /// </summary>
        private bool CheckProductArguments(CreateSandboxFromProductIdCommandParameters sandboxFromProductIdCommandParameters, out IProductId product, out List<PackageInfo> packageInfos)
        {
            var isValid = CheckTargetDirectory(sandboxFromProductIdCommandParameters.TargetDirectory, _console);
            if (!isValid)
            {
                packageInfos = null;
                product = null;
                return false;
            }
            IProductId productId = null;
            if (!string.IsNullOrEmpty(sandboxFromProductIdCommandParameters.ProductId))
            {
                isValid = CheckProductIdParameter(sandboxFromProductIdCommandParameters, out productId);
                if (!isValid)
                {
                    packageInfos = null;
                    product = null;
                    return false;
                }
            }
            // The configuration result is kept in isValid and returned last. A failed
            // configuration therefore still lets the missing-product and existing-installation
            // checks run and report, and product may be set while false is returned.
            isValid = CheckInstallationConfigurationParameter(sandboxFromProductIdCommandParameters.InstallationConfiguration?.FullName, _console, ref productId, out packageInfos);
            if (productId == null)
            {
                StandardStreamWriter.WriteLine(_console.Error, Resources.ErrorNoProductIdSpecified);
                product = null;
                return false;
            }

            var existing = _installationTarget.GetLocalInstallations().Any(x => x.ProductId.Equals(productId));
            if (existing)
            {
                StandardStreamWriter.WriteLine(sandboxFromProductIdCommandParameters.Console.Error, string.Format(Resources.ErrorCanNotCreateCleanSandboxFromInstallation_0, productId));
                product = null;
                return false;
            }

            product = productId;
            return isValid;
        }

        /// <summary>
        /// Parses the ProductId option through the installation providers and enforces a minimum
        /// generation and version.
        /// </summary>
        private bool CheckProductIdParameter(CreateSandboxFromProductIdCommandParameters sandboxFromProductIdCommandParameters, out IProductId product)
        {
            var productId = InstallationProviders.ParseProductId(sandboxFromProductIdCommandParameters.ProductId);
            if (productId == null)
            {
                StandardStreamWriter.WriteLine(sandboxFromProductIdCommandParameters.Console.Error, string.Format(Resources.CouldNotParseProductId, sandboxFromProductIdCommandParameters.ProductId));
                product = null;
                return false;
            }

            var minGeneration = new Version("3.5.19.0");
            var minVersion = new Version("6.0.0.0");
            if (productId.Generation < minGeneration || (productId.Generation == minGeneration && productId.Version < minVersion))
            {
                StandardStreamWriter.WriteLine(sandboxFromProductIdCommandParameters.Console.Error, Resources.CanNotCreateSandboxDueMinVersion);
                product = null;
                return false;
            }
            product = productId;
            return true;
        }

        /// <summary>
        /// Nested in the command. The library fills it from the parsed options, the console and the
        /// cancellation token.
        /// </summary>
        public class CreateSandboxFromProductIdCommandParameters
        {
            public string TargetDirectory { get; init; }

            public FileInfo InstallationConfiguration { get; init; }

            public string ProductId { get; init; }

            public string SetupChannel { get; init; }

            public string AddOnChannel { get; init; }

            public string Channel { get; init; }

            public IConsole Console { get; init; }

            public CancellationToken CancellationToken { get; init; }
        }
    }
}
