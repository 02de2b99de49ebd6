/*
 * Adapts a repository setup artifact id for the ELREVIA or ELREVIA EO product to IProductId2. The
 * constructor rejects any other product. It derives the generation from the setup key and a
 * four-part software version from the setup version's patch, hotfix and build, and it marks EO
 * setups as essentials-only. Most properties read straight from the stored setup id, while
 * ProductIdString uses the private GetKeyString, which is formatted differently from KeyString. As
 * in the other product ids, equality, hashing and ordering go through the shared comparer
 * instances.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer
{
    internal sealed class DefaultProductId : IProductId2
    {
        private static readonly Version MinimumVersionForModularInstallations = new Version(3, 5, 17);

        private const string ElreviaProductKey = "ELREVIA";
        /// <summary>
        /// The constructor accepts either product value, but only this one sets IsEssentialsOnly.
        /// </summary>
        private const string ElreviaEoProductKey = "ELREVIA EO";

        private readonly ArtifactId<SetupKey, SetupVersion> _setupId;
        private readonly Version _softwareGeneration;
        private readonly Version _softwareVersion;

        public string ProductType
        {
            get { return "ELREVIA"; }
        }

        public string CustomizationKey
        {
            // There is no customization key here, unlike the Apaddon and Sandbox ids, which return
            // their target constants.
            get { return null; }
        }

        public int Bit
        {
            get { return _setupId.Key.Bit; }
        }

        public Version Generation
        {
            get { return _softwareGeneration; }
        }

        public Version Version
        {
            get { return _softwareVersion; }
        }

        public string VersionAnnotation
        {
            get { return _setupId.Version.Annotation; }
        }

        public string ProductName
        {
            get { return _setupId.Key.Product; }
        }

        public string KeyString
        {
            get
            {
                var builder = new StringBuilder();
                // The EO product also gets "ELREVIA" here, so EO and standard setups with the
                // same generation and bitness share one KeyString.
                builder.Append("ELREVIA"); // Always use "ELREVIA" as product type!
                builder.Append(' ');
                builder.Append(_setupId.Key.Generation);
                builder.Append(" (");
                builder.Append(_setupId.Key.Bit);
                builder.Append(" bit)");
                return builder.ToString();
            }
        }

        public string VersionString
        {
            // Uses the setup version's own text form, trimmed, instead of the Patch/Hotfix/Build
            // wording of the other ids.
            get { return _setupId.Version.ToString().Trim(); }
        }

        public bool IsModular
        {
            get { return Generation >= MinimumVersionForModularInstallations; }
        }

        internal ArtifactId<SetupKey, SetupVersion> SetupId
        {
            get { return _setupId; }
        }

        public DefaultProductId(ArtifactId<SetupKey, SetupVersion> setupId)
        {
            if (setupId == null)
            {
                throw new ArgumentNullException("setupId");
            }
            // This is an exact, case-sensitive match, so "elrevia" or "ELREVIA 64" is rejected.
            if (setupId.Key.Product != ElreviaProductKey && setupId.Key.Product != ElreviaEoProductKey)
            {
                throw new ArgumentException($"Only product '{ElreviaProductKey}' is supported (actual value: '{setupId.Key.Product}').", "setupId");
            }

            _setupId = setupId;
            _softwareGeneration = _setupId.Key.GenerationAsVersion();
            var setupVersion = _setupId.Version;
            _softwareVersion = new Version(setupVersion.Patch, setupVersion.Hotfix, setupVersion.Build, 0);

            // NOTE: Identify "EO" key!
            if (setupId.Key.Product == ElreviaEoProductKey)
            {
                // The property has no setter, so this constructor is the only place it is set, and
                // every other product leaves it false.
                IsEssentialsOnly = true;
            }
        }

        /// <summary>
        /// A null source passes a null setup id on, so the main constructor throws
        /// ArgumentNullException instead of a NullReferenceException.
        /// </summary>
        internal DefaultProductId(DefaultProductId other)
            : this(other?._setupId) { }

        public string ProductIdString()
        {
            // No separator is added here between the key part and the setup id's version text.
            return $"{GetKeyString()}{_setupId.GetVersionString()}";
        }

        public override string ToString()
        {
            return ProductIdString();
        }

        public override int GetHashCode()
        {
            // Hashing uses the same comparer as Equals(IProductId), so ids that compare equal also
            // hash alike.
            return ProductIdComparer.Instance.GetHashCode(this);
        }

        public override bool Equals([NotNullWhen(true)] object? obj)
        {
            // Any object that is not an IProductId becomes null, and the comparer decides the
            // result.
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

        /// <summary>
        /// True only for setups whose product is "ELREVIA EO".
        /// </summary>
        public bool IsEssentialsOnly { get; }

        private string GetKeyString()
        {
            // Builds the display key for ProductIdString from the product name, an EO marker, a
            // 64-bit marker and the generation.
            var builder = new StringBuilder();
            builder.Append(ProductName);
            // ProductName is already "ELREVIA EO" for EO setups, so this check prevents "EO EO".
            if (IsEssentialsOnly && !ProductName.EndsWith("EO"))
            {
                builder.Append(" EO");
            }
            if (_setupId.Key.Bit == 64)
            {
                builder.Append(" 64");
            }
            var generationVersion = _setupId.Key.GenerationAsVersion();
            // Year-style generations show only the major part. A 64-bit EO setup of 2021 gives
            // "ELREVIA EO 64 2021", and a 32-bit 3.5.17 gives "ELREVIA 3.5.17".
            if (generationVersion.Major >= 2020)
            {
                builder.Append(' ').Append(generationVersion.Major);
            }
            else
            {
                builder.Append(' ').Append(generationVersion.Major).Append('.').Append(Math.Max(generationVersion.Minor, 0));
                builder.Append('.').Append(generationVersion.Build);
            }
            return builder.ToString();
        }
    }
}
