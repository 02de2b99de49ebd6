/*
 * Describes an ELREVIA install for the Sandbox customization target, built from a caller-supplied
 * generation, version, bitness and annotation. The constructor clamps every generation component
 * to at least 0, which shapes both the SP suffix in KeyString and the modular check.
 * ProductIdString joins KeyString and VersionString with a space and is also what ToString
 * returns. Equality, hashing and ordering are delegated to the shared comparer instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ELREVIA.Installer
{
    public sealed class SandboxProductId : IProductId
    {
        private static readonly Version MinimumVersionForModularInstallations = new Version(3, 5, 17);


        // NOTE: This is the customization key used for the version of the "SANDBOX" that is supposed to be installed on the target system.
        public const string SandboxCustomizationKey = "Sandbox Target";

        private readonly Version _generation;
        private readonly Version _version;

        public string ProductType
        {
            get { return "ELREVIA"; }
        }

        public string CustomizationKey
        {
            get { return SandboxCustomizationKey; }
        }

        public int Bit { get; }

        public Version Generation
        {
            get { return _generation; }
        }

        public Version Version
        {
            get { return _version; }
        }

        public string VersionAnnotation { get; }

        public string ProductName
        {
            // The product name carries no bitness, and KeyString adds the "(64 Bit)" marker
            // instead.
            get { return ProductType; }
        }

        public string KeyString
        {
            // A 64-bit 3.5.17 gives "ELREVIA 3.5 SP17 (64 Bit)". Other bitness leaves a trailing
            // space, and ProductIdString then shows two spaces before the version part.
            get { return $"{ProductName} {_generation.Major}.{_generation.Minor}{(_generation.Build > 0 ? $" SP{_generation.Build}" : "")} {(Bit == 64 ? "(64 Bit)" : "")}"; }
        }

        public string VersionString
        {
            get
            {
                // Same rules as the Apaddon id: zero or unset parts are skipped, so version 0.3.12
                // gives "Hotfix 3 Build 12".
                var versionParts = new List<string>();
                if (_version.Major > 0)
                {
                    versionParts.Add($"Patch {_version.Major}");
                }
                if (_version.Minor > 0)
                {
                    versionParts.Add($"Hotfix {_version.Minor}");
                }
                if (_version.Build > 0)
                {
                    versionParts.Add($"Build {_version.Build}");
                }
                if (!string.IsNullOrWhiteSpace(VersionAnnotation))
                {
                    versionParts.Add($"({VersionAnnotation.Trim()})");
                }
                return string.Join(' ', versionParts);
            }
        }

        public bool IsModular
        {
            get { return Generation >= MinimumVersionForModularInstallations; }
        }

        public SandboxProductId(Version generation, Version version, int bit, string versionAnnotation)
        {
            _generation = new Version(Math.Max(generation.Major, 0),
                                      Math.Max(generation.Minor, 0),
                                      Math.Max(generation.Build, 0),
                                      Math.Max(generation.Revision, 0));
            // The version is not clamped, and the > 0 checks in VersionString skip its unset
            // parts.
            _version = version;
            Bit = bit;
            VersionAnnotation = versionAnnotation;
        }

        /// <summary>
        /// The copied generation is already clamped, and clamping it again leaves it unchanged.
        /// </summary>
        internal SandboxProductId(SandboxProductId other)
            : this(other.Generation, other.Version, other.Bit, other.VersionAnnotation) { }

        public string ProductIdString()
        {
            return $"{KeyString} {VersionString}";
        }

        public override string ToString()
        {
            return ProductIdString();
        }

        public override int GetHashCode()
        {
            // Hashing shares the comparer with Equals(IProductId), so equal ids hash alike.
            return ProductIdComparer.Instance.GetHashCode(this);
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            return Equals(obj as IProductId);
        }

        public bool Equals([AllowNull] IProductId other)
        {
            return ProductIdComparer.Instance.Equals(this, other);
        }

        public bool Equals([AllowNull] IProductKey other)
        {
            return ProductKeyComparer.Instance.Equals(this, other);
        }

        public bool Equals([AllowNull] IProductVersion other)
        {
            return ProductVersionComparer.Instance.Equals(this, other);
        }

        /// <summary>
        /// The interface type the argument is passed as decides which comparer is used.
        /// </summary>
        public int CompareTo([AllowNull] IProductId other)
        {
            return ProductIdComparer.Instance.Compare(this, other);
        }

        public int CompareTo([AllowNull] IProductKey other)
        {
            return ProductKeyComparer.Instance.Compare(this, other);
        }

        public int CompareTo([AllowNull] IProductVersion other)
        {
            return ProductVersionComparer.Instance.Compare(this, other);
        }
    }
}
