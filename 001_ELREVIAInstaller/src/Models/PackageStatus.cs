/*
 * Holds the installer-side status of a package: availability, dependency and optional flags,
 * 64-bit compatibility, required installer version, references, components and signature details.
 * Each Initialize overload fills the descriptive fields from either an add-on or a package
 * manifest, and a null argument leaves the object unchanged.
 */
using System.Collections.Generic;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class PackageStatus
    {
        #region Properties

        public PackageAvailability Availability { get; set; }

        public bool IsDependency { get; set; }

        public bool IsOptional { get; set; }

        public bool Is64BitCompatible { get; set; }

        public SemanticVersion RequiredInstallerVersion { get; set; }

        public ICollection<PackageReference> References { get; set; }

        public ICollection<PackageComponent> Components { get; set; }

        public PackageSignatureData SignatureData { get; set; }
        
        public AcceptedPackageSignature AcceptedPackageSignature { get; set; }

        #endregion // Properties

        /// <summary>
        /// Initializes the specified add on.
        /// </summary>
        /// <param name="addOn">The add on.</param>
        public void Initialize(AddOn addOn)
        {
            if (null == addOn)
                return;

            Is64BitCompatible = addOn.Is64BitCompatible;
            RequiredInstallerVersion = addOn.RequiredInstallerVersion;
            References = addOn.References;
            Components = addOn.Components;
            // Optional when the description contains "[OPTIONAL]" in any case; for example, "Tools
            // [optional]" gives true, and a null description gives false.
            IsOptional = addOn.Description?.Contains("[OPTIONAL]", System.StringComparison.InvariantCultureIgnoreCase) ?? false;
        }

        /// <summary>
        /// Unlike the add-on overload, this one never changes IsOptional. Is64BitCompatible changes
        /// only when a value is passed, so null keeps the current flag.
        /// </summary>
        public void Initialize(PackageManifest manifest, bool? is64BitCompatible = null)
        {
            if (null == manifest)
            {
                return;
            }

            if (is64BitCompatible.HasValue)
            {
                Is64BitCompatible = is64BitCompatible.Value;
            }

            RequiredInstallerVersion = manifest.RequiredInstallerVersion;
            References = manifest.References;
            Components = manifest.Components;
        }
    }
}
