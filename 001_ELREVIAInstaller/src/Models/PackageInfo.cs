/*
 * Describes an installable package as its key, version and display name, with extra data for the
 * UI. Each constructor that takes an add-on, a manifest or repository browse data forwards key,
 * version and name to the primary constructor, which fills in a default name, and then copies
 * tags, reference counts and status from its source. Only members marked with JsonProperty are
 * written to JSON. Equality and hashing use key, version and name only.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

#nullable enable

namespace ELREVIA.Installer.Models
{
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class PackageInfo : PackageId, IEquatable<PackageInfo>
    {
        #region Public constructors
        [JsonConstructor]
        public PackageInfo(PackageKey packageKey, SemanticVersion packageVersion, string name, bool hideInUI = false)
            : base(packageKey, packageVersion)
        {
            // A null, empty or whitespace name falls back to the key's display id, so Name is
            // always set from a key.
            Name = string.IsNullOrWhiteSpace(name)
                ? packageKey.DisplayId()
                : name;

            HideInUI = hideInUI;
        }

        public PackageInfo(AddOn addOn)
            : this(
                  addOn?.Package?.Key,
                  addOn?.Package?.Version,
                  addOn?.Name)
        {
            Tags = addOn?.Tags;
            // With no references list, or a null add-on, the count is 0.
            ReferenceCount = addOn?.References?.Count ?? 0;
            HideInUI = addOn?.HideInUI ?? false;
            // Runs last, after the chained constructor, so the status is filled from the add-on,
            // not left at its defaults.
            Status.Initialize(addOn);
        }

        public PackageInfo(PackageManifest manifest, bool? is64BitCompatible = null, ICollection<string>? tags = null, bool hideInUI = false)
            : this(
                  manifest?.Key,
                  manifest?.Version,
                  manifest?.Name?.Localized)
        {
            Tags = tags;
            ReferenceCount = manifest?.References?.Count ?? 0;
            Status.Initialize(manifest, is64BitCompatible);
            // Set again here because the chained call always passes the default false.
            HideInUI = hideInUI;
        }

        public PackageInfo(PackageBrowseData browseData)
            : this(
                  browseData.Key,
                  browseData.Version,
                  browseData.Name.Localized)
        {
            // A null tag list becomes an empty list, so these instances never have null Tags.
            Tags = browseData.Tags != null ? browseData.Tags : new List<string>();
            // Replaces the default status from the property initializer and marks the package as
            // available from the repository.
            Status = new PackageStatus()
            {
                Availability = PackageAvailability.Repository,
                Is64BitCompatible = browseData.Is64BitCompatible,
                Components = browseData.Components,
                RequiredInstallerVersion = browseData.RequiredInstallerVersion,
                References = browseData.References
            };
        }
        #endregion

        #region Public static methods
        /// <summary>
        /// An id that is already a PackageInfo is returned as is; any other id gets a new instance
        /// with a null name, so its Name becomes the key's display id.
        /// </summary>
        public static PackageInfo FromId(ArtifactId<PackageKey, SemanticVersion> id) => id as PackageInfo ?? new PackageInfo(id.Key, id.Version, null);
        #endregion

        #region Implicit conversion operators
        public static implicit operator PackageInfo(AddOn addOn) => new(addOn);
        #endregion

        #region IEquatable<PackageInfo> Members
        public bool Equals(PackageInfo? other) =>
            other is not null &&
            PackageKey.PackageKeyEquals(other.PackageKey) &&
            PackageVersion.PackageVersionEquals(other.PackageVersion) &&
            Name == other.Name;
        #endregion

        #region Overrides of Object
        public override bool Equals(object? obj) => Equals(obj as PackageInfo);
        /// <summary>
        /// Combines the same three values that Equals compares.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(PackageKey, PackageVersion, Name);
        #endregion

        #region Public properties
        [JsonProperty(nameof(HideInUI))]
        public bool HideInUI { get; set; }

        /// <summary>
        /// Ignore leaves Name out of the JSON when it is null.
        /// </summary>
        [JsonProperty("Name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Name { get; set; }

        [JsonProperty("Path", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? Path { get; set; }

        /// <summary>
        /// A count of 0 is left out of the JSON.
        /// </summary>
        [JsonProperty("ReferenceCount", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int ReferenceCount { get; set; }
        #endregion

        #region Private properties
        /// <summary>
        /// Exposes the base key to the serializer under the name "Key"; "Version" below does the
        /// same for the base version.
        /// </summary>
        [JsonProperty("Key")]
        private PackageKey PackageKey => base.Key;

        [JsonProperty("Version")]
        private SemanticVersion PackageVersion => base.Version;
        #endregion

        #region Public non-serializable properties
        [JsonIgnore]
        public ICollection<string>? Tags { get; set; }

        [JsonIgnore]
        public PackageReference? VersionConstraint { get; set; } = null;

        /// <summary>
        /// Get-only, so only a constructor can replace it, as the browse-data constructor does.
        /// </summary>
        [JsonIgnore]
        public PackageStatus Status { get; } = new PackageStatus();
        #endregion
    }
}
