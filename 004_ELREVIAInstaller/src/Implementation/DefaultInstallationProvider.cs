/*
 * Finds installed products of the standard edition in the Windows Uninstall registry entries and
 * uninstalls them by running their registered uninstall command. It also builds product ids and
 * setup command lines. GetInstallations and Uninstall read the Uninstall key of HKLM through
 * ISystemRegistry, in the 32- or 64-bit view; ReadEntries keeps only GUID-named entries with the
 * expected publisher. Every id created here is a DefaultProductId. Methods that check for
 * DefaultProductId or DefaultInstallationInfo return null or false for anything else.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using Deployment.Repository.Setup;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ELREVIA.Installer.Implementation
{
    /// <summary>
    /// The installed products of the standard edition. Each setup registers an Uninstall entry
    /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{installation id} with the values
    /// Publisher ("ELREVIA GmbH"), DisplayName (the product id string, e.g. "ELREVIA 64 3.5.19.60"),
    /// InstallLocation and UninstallString, in the registry view of its bitness.
    /// </summary>
    public sealed class DefaultInstallationProvider : IInstallationProvider3
    {
        /// <summary>
        /// Relative to HKLM; each installation is a subkey named by its installation GUID.
        /// </summary>
        private const string KeyUninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Compared case-insensitively with each entry's Publisher value to pick the entries of
        /// this edition.
        /// </summary>
        private const string Publisher = "ELREVIA GmbH";

        private readonly ISystemRegistry _registry;
        private readonly IShellService _shellService;
        private readonly ILogger<DefaultInstallationProvider> _logger;

        public DefaultInstallationProvider(ISystemRegistry registry, IShellService shellService, ILogger<DefaultInstallationProvider> logger)
        {
            _registry = registry;
            _shellService = shellService;
            _logger = logger;
        }

        public string Identifier => "Default";

        public string ProductType => "ELREVIA";

        public string? CustomizationKey => null;

        public string DefaultAddOnChannel => IInstallationProvider.DefaultChannel;

        /// <inheritdoc />
        public Version SupportedInstallerVersion { get; } = new Version(4096, 0);

        /// <inheritdoc />
        public bool CanHandle(IInstallationInfo installationInfo)
        {
            return installationInfo is DefaultInstallationInfo;
        }

        /// <summary>
        /// One installation per Uninstall entry; a modular product gives one per additional folder.
        /// </summary>
        public IEnumerable<IInstallationInfo> GetInstallations()
        {
            var result = new List<IInstallationInfo>();
            // Entries in the 32-bit view are parsed as x86 products and those in the 64-bit view
            // as x64.
            foreach (var (view, bit) in new[] { (RegistryView.Registry32, Architecture.x86), (RegistryView.Registry64, Architecture.x64) })
            {
                foreach (var (id, key) in ReadEntries(view))
                {
                    try
                    {
                        // ReadEntries hands over the open key, so it is disposed here, also when
                        // the entry is skipped.
                        using (key)
                        {
                            var setupId = SetupIdParser.Parse(key["DisplayName"], bit);
                            var location = key["InstallLocation"];
                            // Entries whose DisplayName does not parse, or that lack an install
                            // location, are ignored.
                            if (setupId == null || string.IsNullOrWhiteSpace(location))
                                continue;

                            var info = new DefaultInstallationInfo(setupId, location.Trim(), id, null);
                            var folders = info.ProductId.IsModular ? info.GetAdditionalFolders().ToList() : new List<string>();
                            // A modular product without additional folders still yields the base
                            // installation; otherwise only the results of Duplicate for each
                            // folder are listed.
                            result.AddRange(folders.Count == 0 ? [info] : folders.Select(info.Duplicate));
                        }
                    }
                    catch (Exception e)
                    {
                        // A broken entry is logged and skipped, and the scan goes on.
                        _logger?.LogWarning(e, "Skipping the uninstall entry {id}", id);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Parses the form <see cref="DefaultProductId.ProductIdString"/> writes.
        /// </summary>
        public IProductId Parse(string productIdString)
        {
            // Unlike the registry scan, no bitness is passed to the parser here.
            var setupId = SetupIdParser.Parse(productIdString)
                ?? throw new FormatException($"'{productIdString}' is no product id.");
            return new DefaultProductId(setupId);
        }

        /// <summary>
        /// Runs the UninstallString of the installation's entry; silent adds "/qn".
        /// </summary>
        public Task<bool> Uninstall(IInstallationInfo installationInfo, bool silent)
        {
            return Task.Run(() =>
            {
                if (installationInfo is not DefaultInstallationInfo)
                    return false;

                // An additional folder goes on its own while others remain; the last one uninstalls the product.
                if (installationInfo.IsAdditionalFolder() && installationInfo.GetAdditionalFolders().Skip(1).Any())
                {
                    // Reached only for an additional folder when more than one exists: the folder
                    // is deleted recursively and the registered uninstaller is not run.
                    Directory.Delete(installationInfo.AdditionalRootDirectory, true);
                    return true;
                }

                // Bit 64 selects the 64-bit view; any other value selects the 32-bit one.
                var view = installationInfo.ProductId.Bit == 64 ? RegistryView.Registry64 : RegistryView.Registry32;
                // The entry is found by parsing subkey names and comparing them with the
                // installation id, so letter case and braces in the name do not matter.
                var subkey = _registry.GetSubKeyNames(RegistryHive.LocalMachine, KeyUninstall, view)?
                    .FirstOrDefault(name => Guid.TryParse(name, out var id) && id == installationInfo.InstallationId);
                string command = null;
                using (var key = subkey == null ? null : _registry.ReadKey(RegistryHive.LocalMachine, $@"{KeyUninstall}\{subkey}", view))
                {
                    command = key?["UninstallString"]?.Trim();
                }

                // No matching entry, or an empty UninstallString, means nothing was uninstalled.
                if (string.IsNullOrEmpty(command))
                    return false;

                // A quoted program path may contain spaces; otherwise the first blank ends it.
                var split = command.StartsWith('"') ? command.IndexOf('"', 1) + 1 : command.IndexOf(' ');
                if (split <= 0)
                    split = command.Length;
                // Silent mode appends /qn after the registered arguments, as in -remove /qn; the
                // outer Trim drops the leading blank when there were no arguments.
                var arguments = command[split..].Trim() + (silent ? " /qn" : "");
                var startInfo = new ProcessStartInfo(command[..split].Trim('"'), arguments.Trim()) { UseShellExecute = false };
                try
                {
                    using var process = new Process { StartInfo = startInfo };
                    // Only exit code 0 counts as success; a failure to start is logged and returns
                    // false.
                    return _shellService.RunProcess(process) == 0;
                }
                catch (Exception e)
                {
                    _logger?.LogError(e, "Uninstalling {installation} failed", installationInfo.Location);
                    return false;
                }
            });
        }

        /// <inheritdoc />
        public IProductKey GetProductKey(string product, string generation, int bit)
        {
            // The key carries an empty SetupVersion, so only product, generation and bit matter.
            return new DefaultProductId(new SetupId(new SetupKey { Product = product, Generation = generation, Bit = bit }, new SetupVersion()));
        }

        /// <inheritdoc />
        public IProductVersion GetProductVersion(IProductKey key, int patch, int hotfix, int build, string? annotation)
        {
            return Create(key, new SetupVersion { Patch = patch, Hotfix = hotfix, Build = build, Annotation = annotation });
        }

        /// <inheritdoc />
        public IProductId GetProductId(IProductKey productKey, IProductVersion productVersion)
        {
            var version = productVersion.Version;
            // Major, Minor and Build become Patch, Hotfix and Build. System.Version reports -1 for
            // unset parts, which Max turns into 0, so 3.5 gives build 0. Revision is not used.
            return Create(productKey, new SetupVersion
            {
                Patch = Math.Max(version.Major, 0),
                Hotfix = Math.Max(version.Minor, 0),
                Build = Math.Max(version.Build, 0),
                Annotation = productVersion.VersionAnnotation
            });
        }

        /// <summary>
        /// The "ELREVIA EO" setup of the same version.
        /// </summary>
        public IProductId GetEssentialsOnly(IProductId productId)
        {
            // Returns null for other providers' ids, for ids that are already Essentials-only, and
            // when SupportsEssentialsOnly is false. Otherwise it returns the same generation, bit
            // and version under the Essentials-only product name.
            return productId is DefaultProductId id && !id.IsEssentialsOnly && productId.SupportsEssentialsOnly()
                ? WithProduct(id, "ELREVIA EO")
                : null;
        }

        /// <summary>
        /// The full "ELREVIA" setup of an Essentials-only one; null for any other product.
        /// </summary>
        public IProductId? GetDefaultProduct(IProductId productId)
        {
            // Non-null only for Essentials-only ids, so callers that apply ?? keep any other id
            // unchanged.
            return productId is DefaultProductId { IsEssentialsOnly: true } id ? WithProduct(id, "ELREVIA") : null;
        }

        /// <summary>
        /// Each additional folder of a modular product can have its own repositories.
        /// </summary>
        public bool CanBeInstalledWithSeparateRepositories(IProductId productId)
        {
            return productId is DefaultProductId && productId.IsModular;
        }

        /// <inheritdoc />
        public string CreateSetupArguments(string setupPath, IProductId productId, bool silent, bool isModular, string destinationFolder, string installationName, string? logFilePath, bool noPackages)
        {
            // Separate repositories off, no reporter, and services installed.
            return CreateSetupArguments(new SetupArgumentsContext2(setupPath, productId, silent, isModular, destinationFolder, installationName, logFilePath, noPackages, false, null, true));
        }

        /// <inheritdoc />
        public string CreateSetupArguments(SetupArgumentsContext context)
        {
            // A plain context is copied into the extended form with services installed; an
            // extended context keeps its own flag.
            return CreateSetupArguments(context as SetupArgumentsContext2
                ?? new SetupArgumentsContext2(context.SetupPath, context.ProductId, context.Silent, context.IsModular, context.DestinationFolder, context.InstallationName, context.LogFilePath, context.NoPackage, context.SeparateRepositories, context.Reporter, true));
        }

        /// <summary>
        /// InstallShield style: "/s /v/qn" when silent, then one /v"NAME=\"value\"" per property
        /// (INSTALLDIR, ADDITIONALFOLDER, NOPACKAGES, SEPARATEREPOSITORIES, INSTALLSERVICES) and the
        /// MSI log file.
        /// </summary>
        public string CreateSetupArguments(SetupArgumentsContext2 context)
        {
            // Null tells the caller that this provider builds no arguments for other products.
            if (context.ProductId is not DefaultProductId)
                return null;

            var arguments = new StringBuilder();
            if (context.Silent)
                arguments.Append(" /s /v/qn");

            // Writes /v"NAME=\"value\"", for example /v"NOPACKAGES=\"0\"".
            void Property(string name, string value) => arguments.Append($" /v\"{name}=\\\"{value}\\\"\"");
            if (!string.IsNullOrEmpty(context.DestinationFolder))
                Property("INSTALLDIR", context.DestinationFolder);
            // ADDITIONALFOLDER is written, trimmed, only for a modular product with a non-blank
            // name.
            if (context.IsModular && !string.IsNullOrWhiteSpace(context.InstallationName))
                Property("ADDITIONALFOLDER", context.InstallationName.Trim());
            // These three flags are always written, each as 1 or 0.
            Property("NOPACKAGES", context.NoPackage ? "1" : "0");
            Property("SEPARATEREPOSITORIES", context.SeparateRepositories ? "1" : "0");
            Property("INSTALLSERVICES", context.InstallServices ? "1" : "0");
            // The MSI log switch is passed through /v too, as /v"/l*v \"path\"".
            if (!string.IsNullOrEmpty(context.LogFilePath))
                arguments.Append($" /v\"/l*v \\\"{context.LogFilePath}\\\"\"");

            // Each part starts with a blank, which Trim removes at the front. Silent mode with
            // INSTALLDIR C:\P and flags 0, 0, 1 gives /s /v/qn /v"INSTALLDIR=\"C:\P\""
            // /v"NOPACKAGES=\"0\"" /v"SEPARATEREPOSITORIES=\"0\"" /v"INSTALLSERVICES=\"1\"".
            return arguments.ToString().Trim();
        }

        /// <inheritdoc />
        public string CreateStartArguments(IInstallationInfo info, string profile, string projectPath, string proposedArguments)
        {
            // Start arguments pass through unchanged.
            return proposedArguments;
        }

        /// <summary>
        /// Lazy: keys are opened one at a time while the caller iterates. Yielded keys belong to
        /// the caller, which must dispose them; rejected keys are disposed here.
        /// </summary>
        private IEnumerable<(Guid Id, IRegistryKey Key)> ReadEntries(RegistryView view)
        {
            // A missing Uninstall key gives no entries instead of an error.
            foreach (var subkey in _registry.GetSubKeyNames(RegistryHive.LocalMachine, KeyUninstall, view) ?? [])
            {
                // Only GUID-named subkeys are taken as installations.
                if (!Guid.TryParse(subkey, out var id))
                    continue;

                var key = _registry.ReadKey(RegistryHive.LocalMachine, $@"{KeyUninstall}\{subkey}", view);
                if (key != null && string.Equals(key["Publisher"], Publisher, StringComparison.OrdinalIgnoreCase))
                    yield return (id, key);
                else
                    key?.Dispose();
            }
        }

        private static DefaultProductId Create(IProductKey key, SetupVersion version)
        {
            // When the key is of another type, its generation is taken in string form.
            var setupKey = key is DefaultProductId id
                ? id.SetupId.Key
                : new SetupKey { Product = key.ProductName, Generation = key.Generation?.ToString(), Bit = key.Bit };
            // A fresh SetupKey is built, so the new id does not hold the source's key instance.
            return new DefaultProductId(new SetupId(new SetupKey { Product = setupKey.Product, Generation = setupKey.Generation, Bit = setupKey.Bit }, version));
        }

        private static DefaultProductId WithProduct(DefaultProductId id, string product)
        {
            var v = id.SetupId.Version;
            // Only the product name changes; generation, bit and every version part are copied.
            return new DefaultProductId(new SetupId(
                new SetupKey { Product = product, Generation = id.SetupId.Key.Generation, Bit = id.SetupId.Key.Bit },
                new SetupVersion { Patch = v.Patch, Hotfix = v.Hotfix, Build = v.Build, Annotation = v.Annotation }));
        }
    }
}
