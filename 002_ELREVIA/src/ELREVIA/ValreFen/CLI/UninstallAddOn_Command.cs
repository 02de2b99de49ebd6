/*
 * Implements the --uninstallAddOn command, which removes add-ons from the installation at
 * --location. It matches them by the key parsed from --id and, optionally, by --version. Matching
 * add-ons become artifact ids that are passed together to the package manager service, and the
 * exit code is 0 only when that service reports success.
 */
using ValreFen.CLI;
using ELREVIA.Installer.Services;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using TorlaRix.PackageEngine;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class UninstallAddOnCommand : Command
    {
        /// <summary>
        /// Default parameter for command line system.
        /// </summary>
        private readonly IInstallationTarget _installationTarget;

        /// <summary>
        /// Manager for package installations (e.g addOns).
        /// </summary>
        private readonly IPackageManagerService _packageManagerService;

        /// <summary>
        /// Constructor for the uninstall addOn command.
        /// </summary>
        public UninstallAddOnCommand(IInstallationTarget installationTarget, IPackageManagerService packageManagerService)
            : base("--uninstallAddOn", Resources.UninstallAddOnSwitchDescription)
        {
            _installationTarget = installationTarget;
            _packageManagerService = packageManagerService;

            // Location and Id are required, so the parser rejects the command before the handler
            // runs if either is missing.
            this.AddOption(new AdditionalFolderOption { IsRequired = true });
            this.AddOption(new AddOnKeyOption { IsRequired = true });
            this.AddOption(new InteractiveOption());
            this.AddOption(new AddOnVersionOption());

            // Handler to be called if the switch uninstallAddOn is found.
            Handler = CommandHandler.Create<UninstallAddOnCommandParameters>(UninstallAddOnAsync);
        }

        public async Task<int> UninstallAddOnAsync(UninstallAddOnCommandParameters args)
        {
            var console = args.Console;
            var installation = Common.GetInstallation(_installationTarget, args.Location, console);

            if (installation is null)
            {
                return -1;
            }

            var packageKey = Common.ParsePackageKey(args.Id);

            // Id2 is compared only when the parsed key has one. For example, "<guid>;Foo" matches
            // only add-ons with Id2 "Foo", while a bare GUID matches every add-on with that Id.
            bool checkForId2 = packageKey.Id2 is not null;

            // A missing or non-semantic --version leaves hasValidVersion false, so no version
            // filter is applied and every installed version of the matching key is uninstalled.
            bool hasValidVersion = SemanticVersion.TryParse(args.Version, out var packageVersion);

            var artifacts = installation.AddOns.Where(addOn => addOn.Package.Key.Id == packageKey.Id && (!checkForId2 || (addOn.Package.Key.Id2 == packageKey.Id2))).Select(r => new ArtifactId<PackageKey, SemanticVersion>(r.Package.Key, r.Package.Version)).ToList();

            if (hasValidVersion)
            {
                artifacts = artifacts.Where(r => r.Version.Equals(packageVersion)).ToList();
            }

            if (artifacts.Count == 0)
            {
                console.Error.Write(string.Format(Resources.AddOnNotInstalledError, installation.Info.Name));

                return -1;
            }

            // The interactive flag is inverted before it is passed to UninstallPackages.
            var success = await _packageManagerService.UninstallPackages(installation, artifacts, !args.Interactive, null);

            return success ? 0 : -1;

        }
    }

    public sealed class UninstallAddOnCommandParameters
    {
        
        /// <summary>
        /// Location, Id and Version receive the --location, --id and --version values by name, and
        /// Console is supplied by the command-line host.
        /// </summary>
        public string Location { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        
        public bool Interactive { get; set; }

        public IConsole Console { get; set; }

    }
}
