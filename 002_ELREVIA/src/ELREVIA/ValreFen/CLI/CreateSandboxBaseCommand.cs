/*
 * Shared checks and package installation for the commands that create a sandbox. Subclasses call
 * CheckTargetDirectory and CheckInstallationConfigurationParameter while checking arguments, call
 * ValidateSetupChannel before fetching a setup, and call InstallPackages last, against the sandbox
 * installation they created. The checks write problems to the console's error stream and return a
 * bool. ValidateSetupChannel instead writes its message and then throws. The injected services are
 * kept in fields, and the protected ones are used directly by subclasses.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.IO;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ValreFen.CLI;
using ELREVIA.Installer;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using Deployment.Repository.Package;

namespace ELREVIA.ValreFen.CLI
{
    public abstract class CreateSandboxBaseCommand : Command
    {
        protected readonly ISettingsProvider SettingsProvider;
        protected readonly ISetupRepositoryProvider SetupRepositoryProvider;
        private readonly IInstallerService _installerService;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly IInstallationImportExport _installationImportExport;
        protected readonly IEnumerable<IInstallationProvider> InstallationProviders;

        protected CreateSandboxBaseCommand(
            ISettingsProvider settingsProvider,
            ISetupRepositoryProvider setupRepositoryProvider,
            IInstallerService installerService,
            IPackageRepositoryProvider packageRepositoryProvider,
            IInstallationImportExport installationImportExport,
            IEnumerable<IInstallationProvider> installationProviders,
            string name,
            string description) : base(name, description)
        {
            _installerService = installerService;
            SettingsProvider = settingsProvider;
            SetupRepositoryProvider = setupRepositoryProvider;
            _packageRepositoryProvider = packageRepositoryProvider;
            _installationImportExport = installationImportExport;
            InstallationProviders = installationProviders;
        }

        /// <summary>
        /// Resolves the setup channel from the two channel values through
        /// Common.ParseMultipleChannel, taking Item2 of its result. When that is null or empty, it
        /// uses the settings' SetupChannel. The name must resolve to a setup repository; otherwise
        /// the error is written and an InvalidOperationException is thrown, so callers must catch
        /// it.
        /// </summary>
        protected async Task<string> ValidateSetupChannel(string explicitChannel, string generalChannel, IConsole console)
        {
            string setupChannel = (await Common.ParseMultipleChannel(generalChannel, explicitChannel, null, console)).Item2;
            if (string.IsNullOrEmpty(setupChannel))
                setupChannel = SettingsProvider.GetSettings(null).SetupChannel;

            var setupRepository = SetupRepositoryProvider[setupChannel];
            if (setupRepository == null)
            {
                var error = string.Format(Resources.Channel0NotKnown, setupChannel);
                StandardStreamWriter.WriteLine(console.Error, error);
                throw new InvalidOperationException(error);
            }
            return setupChannel;
        }

        /// <summary>
        /// Installs the add-on packages into the sandbox installation and reports success as a
        /// bool. An empty list returns true at once, without resolving any channel. Otherwise the
        /// add-on channel is resolved like the setup channel, falling back to the settings'
        /// AddOnChannel, and must name a known package repository. An exception from the installer
        /// service is written to the error stream and becomes false.
        /// </summary>
        protected async Task<bool> InstallPackages(Installation sandbox, List<PackageInfo> packageInfos, string generalChannel, string explicitChannel, IConsole console, System.Threading.CancellationToken token)
        {
            if (packageInfos.Any())
            {
                var addOnChannel = (await Common.ParseMultipleChannel(generalChannel, explicitChannel, null, console)).Item2;
                if (string.IsNullOrEmpty(addOnChannel))
                    addOnChannel = SettingsProvider.GetSettings(null).AddOnChannel;

                var packageRepo = _packageRepositoryProvider[addOnChannel];
                if (packageRepo == null)
                {
                    console.Error.Write(string.Format(Resources.Channel0NotKnown, addOnChannel));
                    return false;
                }
                try
                {
                    return await _installerService.InstallPackages(sandbox, packageInfos, addOnChannel, token);
                }
                catch (Exception ex)
                {
                    StandardStreamWriter.WriteLine(console.Error, ex.Message);
                    return false;
                }
            }
            // No packages to install, so this is ok!
            return true;
        }

        /// <summary>
        /// Reads the optional configuration file into packageInfos and may fill in the product. A
        /// null or empty path gives an empty list and true. A missing file gives null and false.
        /// The file is read first as an installation configuration; if that throws for any reason,
        /// it is read again as an add-on configuration. The method fails only if both reads throw.
        /// </summary>
        protected bool CheckInstallationConfigurationParameter(string installationConfigurationPath, IConsole console, ref IProductId product, out List<PackageInfo> packageInfos)
        {
            // Installation configuration is optional - so no installation configuration provided is also ok
            if (string.IsNullOrEmpty(installationConfigurationPath))
            {
                packageInfos = new List<PackageInfo>();
                return true;
            }
            if (!File.Exists(installationConfigurationPath))
            {
                console.Error.Write(string.Format(Resources.Error_FileOrFolder_0_DoesNotExist, installationConfigurationPath));
                packageInfos = null;
                return false;
            }
            try
            {
                var installationConfiguration = _installationImportExport.ImportInstallationConfiguration(installationConfigurationPath);
                // A version in the file must equal the given product's id string; a product given
                // by the caller that differs is refused, not overridden.
                if (product != null && installationConfiguration?.Version != null && installationConfiguration.Version != product.ProductIdString())
                {
                    console.Error.Write(Resources.ProductIdDiffersInConfigurationAndParameters);
                    packageInfos = null;
                    return false;
                }
                // With no product given, the file's version is parsed and handed back through the
                // ref parameter.
                if (installationConfiguration?.Version != null && product == null)
                {
                    product = InstallationProviders.ParseProductId(installationConfiguration.Version);
                    if (product == null)
                    {
                        StandardStreamWriter.WriteLine(console.Error, string.Format(Resources.CouldNotParseProductId, installationConfiguration.Version));
                        packageInfos = null;
                        return false;
                    }
                }
                // A null configuration makes this line throw, which leads to the add-on fallback.
                // If the product was already filled above, it then stays set.
                packageInfos = installationConfiguration.Packages?.Select(PackageInfo.FromId)?.ToList() ?? new List<PackageInfo>();
            }
            catch
            {
                try
                {
                    packageInfos = _installationImportExport.ImportAddOnConfiguration(installationConfigurationPath).ToList();
                }
                catch
                {
                    console.Error.Write(string.Format(Resources.CouldNotDeserialize__0__, installationConfigurationPath));
                    packageInfos = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Accepts the target only if it is set, fully qualified and existing, and holds no files
        /// at its top level. Subfolders are not checked, so a folder holding only an empty
        /// subfolder passes.
        /// </summary>
        protected bool CheckTargetDirectory(string targetDirectory, IConsole console)
        {
            if (string.IsNullOrEmpty(targetDirectory))
            {
                StandardStreamWriter.WriteLine(console.Error, string.Format(Resources.RequiredOption_0_NotSet, "--targetDirectory"));
                return false;
            }
            if (!Path.IsPathFullyQualified(targetDirectory))
            {
                StandardStreamWriter.WriteLine(console.Error, string.Format(Resources.Error_Path_0_IsNotFullyQualified, targetDirectory));
                return false;
            }
            if (!Directory.Exists(targetDirectory))
            {
                StandardStreamWriter.WriteLine(console.Error, string.Format(Resources.Error_FileOrFolder_0_DoesNotExist, targetDirectory));
                return false;
            }
            if (Directory.EnumerateFiles(targetDirectory).Any())
            {
                StandardStreamWriter.WriteLine(console.Error, string.Format(Resources.Error_0_DirectoryNotEmpty, targetDirectory));
                return false;
            }
            return true;
        }
    }
}
