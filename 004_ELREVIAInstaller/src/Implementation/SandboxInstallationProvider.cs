/*
 * Lists, removes and builds product ids for sandbox installations. GetInstallations reads the
 * registered folders from the settings provider and expands each into sandbox roots with
 * FindSandboxes. It drops duplicate roots and keeps those that settings.HasRegisteredSandbox
 * accepts, then turns each root into a SandboxInstallationInfo. A modular sandbox is split into
 * one entry per additional folder. Uninstall deletes either one additional folder or the whole
 * root together with its settings entry. Parsing a product id string and building setup arguments
 * throw, because sandboxes are only copied from existing installations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using Deployment.Repository.Setup;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.Implementation
{
    /// <summary>
    /// The sandboxes registered in the settings: a registered folder is a sandbox itself or holds
    /// sandboxes below it, minus the excluded ones.
    /// </summary>
    public sealed class SandboxInstallationProvider : Customization.IInstallationProvider
    {
        private readonly ISettingsProvider _settingsProvider;
        /// <summary>
        /// Every use goes through "?.", so a null logger only silences the warnings and errors.
        /// </summary>
        private readonly ILogger<SandboxInstallationProvider> _logger;

        public SandboxInstallationProvider(ISettingsProvider settingsProvider, ILogger<SandboxInstallationProvider> logger)
        {
            _settingsProvider = settingsProvider;
            _logger = logger;
        }

        public string Identifier => "Sandbox";

        public string ProductType => "ELREVIA";

        public string CustomizationKey => SandboxProductId.SandboxCustomizationKey;

        public string DefaultAddOnChannel => "Releases";

        /// <inheritdoc />
        public Version SupportedInstallerVersion { get; } = new Version(4096, 0);

        /// <inheritdoc />
        public bool CanHandle(IInstallationInfo installationInfo)
        {
            // The decision rests on the runtime type alone, so no field of the installation is
            // checked.
            return installationInfo is SandboxInstallationInfo;
        }

        /// <summary>
        /// One installation per sandbox; a modular sandbox gives one per additional folder.
        /// </summary>
        public IEnumerable<IInstallationInfo> GetInstallations()
        {
            var settings = _settingsProvider.GetSettings();
            // A null Sandboxes list gives no installations. Distinct ignores case, so a sandbox
            // found both through a registered parent and on its own is listed once.
            var roots = (settings.Sandboxes ?? [])
                .SelectMany(FindSandboxes)
                .Distinct(StringComparer.InvariantCultureIgnoreCase)
                .Where(settings.HasRegisteredSandbox);

            var result = new List<IInstallationInfo>();
            foreach (var root in roots)
            {
                // Each root has its own try, so a sandbox whose info or folders cannot be read is
                // logged and skipped, and the rest are still returned.
                try
                {
                    var info = new SandboxInstallationInfo(root);
                    // A non-modular sandbox gets an empty list here, so the next line falls back
                    // to the single info.
                    var folders = info.ProductId.IsModular ? info.GetAdditionalFolders().ToList() : [];
                    // With zero or one additional folder, the sandbox gives one entry. With three
                    // folders, it gives three entries, each from info.Duplicate for one folder.
                    result.AddRange(folders.Count <= 1 ? [info] : folders.Select(info.Duplicate));
                }
                catch (Exception e)
                {
                    _logger?.LogWarning(e, "Skipping the sandbox {root}", root);
                }
            }

            return result;
        }

        /// <inheritdoc />
        public IProductId Parse(string productIdString)
        {
            throw new FormatException("Sandboxes are not created from a product id string.");
        }

        /// <summary>
        /// Deletes the sandbox folder and its registration; of a sandbox with several additional
        /// folders only the installation's folder is deleted.
        /// </summary>
        public Task<bool> Uninstall(IInstallationInfo installationInfo, bool silent)
        {
            return Task.Run(() =>
            {
                // The work runs on the thread pool. An installation of another type returns false
                // without touching the disk.
                if (installationInfo is not SandboxInstallationInfo)
                    return false;

                try
                {
                    // Only the installation's own folder is removed while other additional folders
                    // remain, and the registration is kept because the sandbox still exists. When
                    // it is the last folder, control falls through and the whole root is deleted.
                    if (installationInfo.IsAdditionalFolder() && installationInfo.GetAdditionalFolders().Count() > 1)
                    {
                        Directory.Delete(installationInfo.AdditionalRootDirectory, true);
                        return true;
                    }

                    // The root is deleted before its registration is removed, so a failed deletion
                    // leaves the settings unchanged.
                    Directory.Delete(installationInfo.RootDirectory, true);
                    // RemoveAll matches paths through IOUtils.PathCompare. The lambda yields true
                    // only when at least one entry was removed.
                    _settingsProvider.UpdateSettings(settings =>
                        settings.Sandboxes.RemoveAll(s => IOUtils.PathCompare(s, installationInfo.RootDirectory) == 0) > 0);
                    return true;
                }
                catch (Exception e)
                {
                    _logger?.LogError(e, "Removing the sandbox {root} failed", installationInfo.RootDirectory);
                    return false;
                }
            });
        }

        /// <inheritdoc />
        public IProductKey GetProductKey(string product, string generation, int bit)
        {
            // The generation string is turned into a Version through SetupKey. Version and
            // annotation stay null, and the product argument is not used.
            return new SandboxProductId(new SetupKey { Generation = generation }.GenerationAsVersion(), null, bit, null);
        }

        /// <inheritdoc />
        public IProductVersion GetProductVersion(IProductKey key, int patch, int hotfix, int build, string annotation)
        {
            // Patch, hotfix and build are packed into one Version. For example, patch 6, hotfix 2
            // and build 15 give 6.2.15.0.
            return new SandboxProductId(key.Generation, new Version(patch, hotfix, build, 0), key.Bit, annotation);
        }

        /// <inheritdoc />
        public IProductId GetProductId(IProductKey productKey, IProductVersion productVersion)
        {
            return new SandboxProductId(productKey.Generation, productVersion.Version, productKey.Bit, productVersion.VersionAnnotation);
        }

        /// <inheritdoc />
        public string CreateSetupArguments(string setupPath, IProductId productId, bool silent, bool isModular, string destinationFolder, string installationName, string logFilePath, bool noPackages)
        {
            // Sandboxes are copied from installations, never set up.
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public string CreateStartArguments(IInstallationInfo info, string profile, string projectPath, string proposedArguments)
        {
            // The proposed arguments are returned unchanged.
            return proposedArguments;
        }

        /// <summary>
        /// The folder itself when it holds a ".addon" file, else every folder below it that does.
        /// </summary>
        private static IEnumerable<string> FindSandboxes(string directory)
        {
            // A registered folder that no longer exists adds nothing and raises no error.
            if (!Directory.Exists(directory))
                return [];
            // A folder holding its own ".addon" is the sandbox itself, and no deeper folders are
            // searched.
            if (File.Exists(Path.Combine(directory, ".addon")))
                return [directory];
            // The search covers all subfolders and skips folders it cannot read. AttributesToSkip
            // = 0 also finds hidden or system ".addon" files, which the default options skip. Each
            // hit is reported as the folder containing it.
            return Directory.EnumerateFiles(directory, ".addon", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Select(Path.GetDirectoryName);
        }
    }
}
