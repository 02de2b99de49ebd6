using ELREVIA.Installer.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Customization
{
    /// <summary>
    /// Manages installations of one product type and customization key.
    /// </summary>
    public interface IInstallationProvider
    {
        /// <summary>
        /// Add-on channel used when no other channel is configured.
        /// </summary>
        public const string DefaultChannel = "Releases";

        string Identifier { get; }

        /// <summary>
        /// The product type of which installations this installation provider can handle.
        /// </summary>
        string ProductType { get; }
        
        /// <summary>
        /// The customization key / specifier of which installations this installation provider can handle.
        /// </summary>
        string? CustomizationKey { get; }

        /// <summary>
        /// Used to enable auto-update
        /// </summary>
        Version SupportedInstallerVersion { get; }

        /// <summary>
        /// The default add-on channel used when <see cref="ICustomizationProvider"/> is set to enable default <see cref="IInstallationInfo"/>.
        /// </summary>
        public string DefaultAddOnChannel { get; }

        /// <summary>
        /// Called during scan process to read and return known installations by the handler. 
        /// </summary>
        IEnumerable<IInstallationInfo> GetInstallations();

        /// <summary>
        /// Called when an <see cref="IInstallationInfo"/> must be interpreted and validated.
        /// </summary>
        bool CanHandle(IInstallationInfo installationInfo);

        /// <summary>
        /// Parses the product id string (i.e. $"{productType}, {CustomizationKey}, Version={version}, Bit={bit}, VersionAnnotation={annotation})
        /// </summary>
        IProductId Parse(string productIdString);

        /// <summary>
        /// Returns whether the uninstall succeeded. The silent flag suppresses user interaction.
        /// </summary>
        Task<bool> Uninstall(IInstallationInfo installationInfo, bool silent);

        /// <summary>
        /// Returns a new IProductKey object.
        /// </summary>
        /// <param name="product">The value of the first part after the 1st '.' from the Release name 'V3.5.19.20', corresponds to the profiles property ProductInfoEntry=Product.ELREVIA</param>
        /// <param name="generation">The value of ProductInfoEntry=Generation, corresponds to the profiles property ProductInfoEntry=Generation</param>
        /// <param name="bit">The value of ProductInfoEntry=Bit, corresponds to the profiles property ProductInfoEntry=Bit</param>
        IProductKey GetProductKey(string product, string generation, int bit);

        /// <summary>
        /// Returns a new IProductVersion object.
        /// </summary>
        /// <param name="key">The product key.</param>
        /// <param name="patch">The second non-zero part after the '.' from the Release name 'V3.5.19.20' defaults to zero. 
        /// The version string defined by the profile property ProductInfoEntry=Version is $"{ProductInfoEntry.Generation}.{patch}.{hotfix}.{build}".</param>
        /// <param name="hotfix">The third non-zero part after the '.' from the Release name 'V3.5.19.20' defaults to zero.</param>
        /// <param name="build">The fourth part after the '.' from the Release name 'V3.5.19.20' defaults to zero if the number is not odd else -1 to indicate an untested developer build.</param>
        /// <param name="annotation">
        /// A last non-zero part from the Release name 'V3.5.19.20' defaults to string.Empty (i.e. V3.5.19.20.5 gets "5" or V3.5.19.2.5 gets ".5").
        /// If <paramref name="patch"/> is zero, this parameter defaults to string.Empty, too.
        /// This corresponds to the profile property ProductInfoEntry=VersionAnnotation.
        /// </param>
        IProductVersion GetProductVersion(IProductKey key, int patch, int hotfix, int build, string? annotation);

        /// <summary>
        /// Returns a new <see cref="IProductId"/> object.
        /// </summary>
        IProductId GetProductId(IProductKey productKey, IProductVersion productVersion);

        /// <summary>
        /// The log file path may be null. This overload takes no reporters and no
        /// separate-repository flag; IInstallationProvider2 adds a context overload that carries
        /// those.
        /// </summary>
        string CreateSetupArguments(string setupPath, IProductId productId, bool silent, bool isModular, string destinationFolder, string installationName, string? logFilePath, bool noPackages);

        /// <summary>
        /// The caller passes in arguments it proposes, and the provider returns the final argument
        /// string.
        /// </summary>
        string CreateStartArguments(IInstallationInfo info, string profile, string projectPath, string proposedArguments);
    }
}
