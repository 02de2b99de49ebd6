/*
 * Installation provider for the "Apaddon Target" product type. It can build product keys, versions
 * and ids, but it does not discover or manage installations: it lists none, rejects every id
 * string, reports uninstall as not done, throws for setup arguments and passes start arguments
 * through. Both key and version objects are ApaddonProductId instances carrying a generation,
 * version, bitness and annotation.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.Threading.Tasks;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Implementation
{
    public sealed class ApaddonTargetInstallationProvider : Customization.IInstallationProvider
    {
        public string Identifier => "Apaddon Target";

        public string ProductType => "ELREVIA";

        public string CustomizationKey => "Apaddon Target";

        public string DefaultAddOnChannel => "Releases";

        /// <inheritdoc />
        public Version SupportedInstallerVersion { get; } = new Version(4096, 0);

        /// <inheritdoc />
        public bool CanHandle(IInstallationInfo installationInfo)
        {
            return installationInfo is ApaddonTargetInstallationInfo;
        }

        /// <inheritdoc />
        public IEnumerable<IInstallationInfo> GetInstallations()
        {
            return [];
        }

        /// <inheritdoc />
        public IProductId Parse(string productIdString)
        {
            throw new FormatException(Properties.Resources.CannotParseApaddonProductIdString);
        }

        /// <inheritdoc />
        public Task<bool> Uninstall(IInstallationInfo installationInfo, bool silent)
        {
            return Task.FromResult(false);
        }

        /// <inheritdoc />
        public IProductKey GetProductKey(string product, string generation, int bit)
        {
            // An unparsable generation leaves generationVersion null, so the key is created with a
            // null generation.
            Version.TryParse(generation, out var generationVersion);
            return new ApaddonProductId(generationVersion, null, bit, null);
        }

        /// <inheritdoc />
        public IProductVersion GetProductVersion(IProductKey key, int patch, int hotfix, int build, string annotation)
        {
            // Patch, hotfix and build become the version's major, minor and build parts, e.g. (3,
            // 1, 42) gives 3.1.42.
            Version version = new(patch, hotfix, build);
            return new ApaddonProductId(key.Generation, version, key.Bit, annotation);
        }

        /// <inheritdoc />
        public IProductId GetProductId(IProductKey productKey, IProductVersion productVersion)
        {
            // Combines generation and bitness from the key with the version and annotation from
            // the version object.
            return new ApaddonProductId(productKey.Generation, productVersion.Version, productKey.Bit, productVersion.VersionAnnotation);
        }

        /// <inheritdoc />
        public string CreateSetupArguments(string setupPath, IProductId productId, bool silent, bool isModular, string destinationFolder, string installationName, string logFilePath, bool noPackages)
        {
            throw new NotSupportedException();
        }

        /// <inheritdoc />
        public string CreateStartArguments(IInstallationInfo info, string profile, string projectPath, string proposedArguments)
        {
            // Start arguments are returned unchanged, whatever the profile or project.
            return proposedArguments;
        }
    }
}
