/*
 * Describes an ELREVIA install for the Apaddon customization target, built from a generation, a
 * version, a bitness and an optional annotation that the caller supplies. Display text is derived
 * on each access: ProductIdString joins KeyString and VersionString with a space, and ToString
 * returns that. Equality, hashing and ordering are handed to the shared ProductIdComparer,
 * ProductKeyComparer and ProductVersionComparer instances, so the result depends on which
 * interface view the argument is passed as.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ELREVIA.Installer
{
    internal sealed class ApaddonProductId : IProductId
    {
        private static readonly Version MinimumVersionForModularInstallations = new Version(3, 5, 17);

        internal const string ApaddonCustomizationKey = "Apaddon Target";

        /// <summary>
        /// Kept exactly as passed in, with no range or null checks, so unset parts stay -1.
        /// </summary>
        private readonly Version _generation;
        private readonly Version _version;

        public string ProductType
        {
            get { return "ELREVIA"; }
        }

        public string CustomizationKey
        {
            get { return ApaddonCustomizationKey; }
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
            // Any bitness other than 64 adds nothing, so the name is "ELREVIA (Apaddon)".
            get { return "ELREVIA " + (Bit == 64 ? "64 " : "") + "(Apaddon)"; }
        }

        public string KeyString
        {
            // Generation 3.5.17 in a 64-bit build gives "ELREVIA 64 (Apaddon) 3.5 SP17". A Build
            // of 0 or unset (-1) drops the SP suffix.
            get { return $"{ProductName} {_generation.Major}.{_generation.Minor}{(_generation.Build > 0 ? $" SP{_generation.Build}" : "")}"; }
        }

        public string VersionString
        {
            get
            {
                // Zero or unset parts are left out, so version 2.1.0 with annotation " beta "
                // gives "Patch 2 Hotfix 1 (beta)", and an all-zero version with no annotation
                // gives an empty string.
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

        public ApaddonProductId(Version generation, Version version, int bit, string versionAnnotation)
        {
            _generation = generation;
            _version = version;
            Bit = bit;
            VersionAnnotation = versionAnnotation;
        }

        /// <summary>
        /// The copy reuses the same Version instances, which is harmless because System.Version is
        /// immutable.
        /// </summary>
        internal ApaddonProductId(ApaddonProductId other)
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
            // Hashing goes through the same comparer as Equals(IProductId), so ids that compare
            // equal also get equal hash codes.
            return ProductIdComparer.Instance.GetHashCode(this);
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            // Any object that is not an IProductId becomes null here, and the comparer decides the
            // result.
            return Equals(obj as IProductId);
        }

        public bool Equals([AllowNull] IProductId other)
        {
            return ProductIdComparer.Instance.Equals(this, other);
        }

        /// <summary>
        /// The overload picked at compile time chooses the comparer, and so which parts of the id
        /// decide equality or order.
        /// </summary>
        public bool Equals([AllowNull] IProductKey other)
        {
            return ProductKeyComparer.Instance.Equals(this, other);
        }

        public bool Equals([AllowNull] IProductVersion other)
        {
            return ProductVersionComparer.Instance.Equals(this, other);
        }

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
