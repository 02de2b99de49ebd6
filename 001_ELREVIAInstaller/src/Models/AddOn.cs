/*
 * Describes one installable add-on: its package identity (key plus semantic version), display
 * texts, installer and language-model version requirements, references, components and tags.
 * Instances come from repository browse data, from a package manifest, or as near-empty shells
 * built from a key and version or from a pair of ids. Every constructor chains down to the
 * key/version constructor, which sets the immutable Package id. Components has no setter, so only
 * the browse-data and manifest constructors fill it, and the other paths leave it null.
 */
using System.Diagnostics;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Models
{
    [DebuggerDisplay("AddOn: {Name} - {Package}")]
    public sealed class AddOn
    {
        /// <summary>
        /// Assigned once in the key/version constructor as a PackageId; without a setter the
        /// identity cannot change after construction.
        /// </summary>
        public ArtifactId<PackageKey, SemanticVersion> Package { get; }

        public string Name { get; set; }
        public string Description { get; set; }

        public string Vendor { get; set; }

        public string Copyright { get; set; }
        public SemanticVersion RequiredInstallerVersion { get; set; }
        public SemanticVersion LanguageModelVersion { get; set; }
        public bool Is64BitCompatible { get; set; }

        /// <summary>
        /// Gets or sets the references in this add-on.
        /// </summary>
        public ICollection<PackageReference> References { get; set; }

        /// <summary>
        /// Get-only, so only the browse-data and manifest constructors set it; every other path
        /// leaves it null.
        /// </summary>
        public ICollection<PackageComponent> Components { get; }

        public long LocalKey { get; set; }

        public string Timestamp { get; set; }

        public ICollection<string> Tags { get; set; }

        public bool HideInUI { get; set; }

        /// <summary>
        /// Creates an add-on containing only <paramref name="key"/> and <paramref name="version"/>
        /// as well as the localized texts as plain text.
        /// </summary>
        public static AddOn CreateEmpty(PackageKey key, SemanticVersion version, string name = null, string description = null)
        {
            return new AddOn(key, version)
            {
                Name = name,
                Description = description,
                References = new List<PackageReference>()
            };
        }

        /// <summary>
        /// Unlike the PackageKey overload, this one leaves References null, so callers must handle
        /// a null collection.
        /// </summary>
        public static AddOn CreateEmpty(Guid? id, string id2, SemanticVersion version, string name = null)
        {
            return new AddOn(id, id2, version)
            {
                Name = name,
            };
        }

        /// <summary>
        /// Creates an add-on containing the contents of the <see cref="PackageBrowseData"/> object.
        /// </summary>
        /// <param name="data">Package or add-on.</param>
        public AddOn(PackageBrowseData data) : this(data.Key, data.Version)
        {
            Name = data.Name?.Neutral;
            Description = data.Description?.Localized;
            Tags = data.Tags;
            Vendor = data.Vendor?.Localized;
            Copyright = data.Copyright?.Localized;
            RequiredInstallerVersion = data.RequiredInstallerVersion;
            Is64BitCompatible = data.Is64BitCompatible;
            LanguageModelVersion = data.LanguageModelVersion;
            // ToList copies the source sequence, so later changes to data.References do not reach
            // this add-on; a null source becomes an empty list.
            References = data.References?.ToList() ?? new List<PackageReference>();
            Components = data.Components?.ToList() ?? new List<PackageComponent>();
        }

        /// <summary>
        /// Creates an add-on containing the contents of the <see cref="PackageManifest"/> object.
        /// </summary>
        /// <param name="manifest">Package or add-on.</param>
        public AddOn(PackageManifest manifest) : this(manifest.Key, manifest.Version)
        {
            // Unlike the browse-data constructor, this one sets no Tags, Is64BitCompatible or
            // LanguageModelVersion, leaving them null, false and null.
            Name = manifest.Name?.Neutral;
            Description = manifest.Description?.Localized;
            Vendor = manifest.Vendor?.Localized;
            Copyright = manifest.Copyright?.Localized;
            RequiredInstallerVersion = manifest.RequiredInstallerVersion;
            References = manifest.References?.ToList() ?? new List<PackageReference>();
            Components = manifest.Components?.ToList() ?? new List<PackageComponent>();
        }

        internal AddOn(ArtifactId<PackageKey, SemanticVersion> id) : this(id.Key, id.Version)
        {

        }

        internal AddOn(PackageKey key, SemanticVersion version)
        {
            Package = new PackageId(key, version);
        }

        /// <summary>
        /// Wraps both ids in a PackageKey; either may be null or empty here.
        /// </summary>
        internal AddOn(Guid? id, string id2, SemanticVersion version) : this(new PackageKey() { Id = id, Id2 = id2 }, version)
        {

        }
    }
}
