/*
 * Extends GuidAndVersion with a flag that lets a greater or equal version satisfy the entry. The
 * flag takes part in equality and hashing, so two entries that differ only in the flag stay
 * distinct in sets and dictionaries.
 */
using System.Diagnostics;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;

namespace ELREVIA.Installer.Services
{
    [DebuggerDisplay("{Guid} {Version} {AllowGreaterOrEqualVersion}")]
    public class IgnorableGuidAndVersion : GuidAndVersion
    {
        public bool AllowGreaterOrEqualVersion { get; }

        public IgnorableGuidAndVersion(Guid guid, Version version, bool allowGreaterOrEqualVersion = false) : base(guid, version)
        {
            AllowGreaterOrEqualVersion = allowGreaterOrEqualVersion;
        }

        /// <summary>
        /// Copies Guid and Version from an existing pair, which therefore must not be null.
        /// </summary>
        public IgnorableGuidAndVersion(GuidAndVersion guidAndVersion, bool allowGreaterOrEqualVersion = false) : base(guidAndVersion.Guid, guidAndVersion.Version)
        {
            AllowGreaterOrEqualVersion = allowGreaterOrEqualVersion;
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode() ^ (Version?.GetHashCode() ?? 0) ^ AllowGreaterOrEqualVersion.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // Only IgnorableGuidAndVersion instances can match, so a plain GuidAndVersion is never
            // equal to one from this side, even with the same Guid and Version.
            var other = obj as IgnorableGuidAndVersion;
            if (other == null)
                return false;

            if (Guid.Equals(other.Guid))
                return (Version != null ? Version.Equals(other.Version) : other.Version == null) && AllowGreaterOrEqualVersion == other.AllowGreaterOrEqualVersion;

            else
            {
                return false;
            }
        }

    }
}
