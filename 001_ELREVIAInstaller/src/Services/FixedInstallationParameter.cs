using System;
using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Models;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// This class represents the arguments transmitted to the core service for installations.<br/>
    /// The arguments must match for two instances to be considered equal (thus optional parameters must have a default value).
    /// </summary>
    public class FixedInstallationParameter : AbstractInstallationParameter
    {
        /// <summary>
        /// Channels and product id must not be null, because AreEqual compares them directly.
        /// Plugins may be null.
        /// </summary>
        public FixedInstallationParameter(IProductId productId, string addOnChannel, string setupChannel, IEnumerable<GuidAndVersion> plugins)
        {
            ProductId = productId ?? throw new ArgumentNullException("productId");
            AddOnChannel = addOnChannel ?? throw new ArgumentNullException("addOnChannel");
            SetupChannel = setupChannel ?? throw new ArgumentNullException("setupChannel");
            Plugins = plugins;
            // This goes through the Architecture setter, so it becomes x86 on a 32-bit operating
            // system.
            Architecture = Architecture.x64;
            UpdateMode = Models.UpdateMode.Mode.All;
            UseNewestCompatibleVersions = false;
        }

        /// <summary>
        /// Gets or sets whether referenced packages should be downloaded and installed or not.
        /// </summary>
        public bool InstallReferences { get; set; }

        /// <summary>
        /// Gets an enumerable of <see cref="GuidAndVersion"/> objects implicitly added to the core service derived from system plugin dependencies.
        /// </summary>
        public IEnumerable<GuidAndVersion> Plugins { get; private set; }

        /// <summary>
        /// Gets or sets the package id that should be installed.
        /// </summary>
        public IProductId ProductId { get; set; }

        /// <summary>
        /// Gets a collection of additional pinned packages to download and install.
        /// </summary>
        public IEnumerable<PackageInfo> Packages { get; set; }

        /// <summary>
        /// Compares two <see cref="FixedInstallationParameter"/> objects for equality.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns><see langword="true"/> if both objects are considered being equal. If both <see cref="Plugins"/> are <see langword="null"/>, the objects are still considered being equal.</returns>
        public static bool AreEqual(FixedInstallationParameter x, FixedInstallationParameter y)
        {
            // InstallReferences, UpdateMode, UseNewestCompatibleVersions and Version are not part
            // of the comparison.
            bool pluginsAreEqual = false;
            bool packagesAreEqual = false;
            if (x.Plugins != null && y.Plugins != null)
            {
                pluginsAreEqual = x.Plugins.All((GuidAndVersion gav) => y.Plugins.Contains(gav));
            }
            else
            {
                pluginsAreEqual = x.Plugins == null && y.Plugins == null;
            }
            if (x.Packages != null && y.Packages != null)
            {
                packagesAreEqual = x.Packages.Count() == y.Packages.Count() && x.Packages.All((PackageInfo package) => y.Packages.Contains(package)) && y.Packages.All((PackageInfo package) => x.Packages.Contains(package));
            }
            else
            {
                packagesAreEqual = x.Packages == null && y.Packages == null;
            }
        // Compare all basic parameters, then compare both plugins enumeration
        return x.Architecture == y.Architecture && x.InstallationName == y.InstallationName && x.StartArgs == y.StartArgs && x.AddOnChannel == y.AddOnChannel && x.SetupChannel == y.SetupChannel && x.DestinationFolder == y.DestinationFolder && x.ProductId.Equals(y.ProductId) && x.Silent == y.Silent && x.Plugins?.Count() == y.Plugins?.Count() && pluginsAreEqual && packagesAreEqual;
        }
    }
}
