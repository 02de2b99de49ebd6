using System;
using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer
{
    public static class PackageExtensions
    {
        /// <summary>
        /// All three comparers use PackageHandler.Bare, so the equality and hashing rules stay
        /// consistent with the ordering used in OnlyHighestVersions and MatchesRange.
        /// </summary>
        private static readonly ArtifactIdEqualityComparer<PackageKey, SemanticVersion> _equalityComparer = new ArtifactIdEqualityComparer<PackageKey, SemanticVersion>(PackageHandler.Bare);
        private static readonly KeyEqualityComparer<PackageKey, SemanticVersion> _keyEqualityComparer = new KeyEqualityComparer<PackageKey, SemanticVersion>(PackageHandler.Bare);
        private static readonly VersionEqualityComparer<PackageKey, SemanticVersion> _versionEqualityComparer = new VersionEqualityComparer<PackageKey, SemanticVersion>(PackageHandler.Bare);
        public static IEqualityComparer<ArtifactId<PackageKey, SemanticVersion>> EqualityComparer => _equalityComparer;
        public static IEqualityComparer<PackageKey> KeyEqualityComparer => _keyEqualityComparer;
        public static IEqualityComparer<SemanticVersion> VersionEqualityComparer => _versionEqualityComparer;

        /// <summary>
        /// Checks for key and version equality. Returns <see langword="true"/> if both keys or both versions are <see langword="null"/>.
        /// </summary>
        /// <param name="packageId"></param>
        /// <param name="otherId"></param>
        /// <returns></returns>
        public static bool PackageIdEquals(this ArtifactId<PackageKey, SemanticVersion> packageId, ArtifactId<PackageKey, SemanticVersion> otherId)
        {
            // Reference equality also covers the case where both arguments are null.
            if (packageId == otherId) return true;
            if (packageId == null || otherId == null) return false;
            return _equalityComparer.Equals(packageId, otherId);
        }

        public static bool PackageKeyEquals(this PackageKey packageKey, PackageKey otherKey)
        {
            return _keyEqualityComparer.Equals(packageKey, otherKey);
        }

        public static bool PackageVersionEquals(this SemanticVersion packageVersion, SemanticVersion otherVersion)
        {
            return _versionEqualityComparer.Equals(packageVersion, otherVersion);
        }

        /// <summary>
        /// Converts a semantic version to a <see cref="Version"/> class. First tries to parse version as <see cref="Version"/> to include build numbers.
        /// <br/>If this fails, uses major, minor, patch and revision version fields.
        /// </summary>
        /// <param name="packageVersion"></param>
        /// <returns></returns>
        public static Version ToVersion(this SemanticVersion packageVersion)
        {
            // Parsing the string keeps any extra numeric fields; a pre-release suffix makes the
            // parse fail and drops to the four numeric fields.
            if (Version.TryParse(packageVersion.ToString(), out Version parsedVersion))
            {
                return parsedVersion;
            }
            return new Version(packageVersion.Major, packageVersion.Minor, packageVersion.Patch, packageVersion.Revision);
        }

        /// <summary>
        /// Converts a given semantic version into a semantic version with major, minor, patch and revision numbers, removes pre-release and build text appendix.
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static SemanticVersion Pad(this SemanticVersion v)
        {
            return new SemanticVersion($"{v.Major}.{v.Minor}.{v.Patch}.{v.Revision}");
        }

        public static IEnumerable<ArtifactId<PackageKey, SemanticVersion>> OnlyHighestVersions(this IEnumerable<ArtifactId<PackageKey, SemanticVersion>> artifactIds)
        {
            if (artifactIds == null)
            {
                yield break;
            }
            // Grouping uses HashId, which prefers the GUID over Id2, so two keys that share a GUID
            // fall into one group even if their Id2 values differ.
            foreach (var group in artifactIds.GroupBy((ArtifactId<PackageKey, SemanticVersion> id) => id.Key.HashId()))
            {
                yield return group.OrderByDescending((ArtifactId<PackageKey, SemanticVersion> id) => id.Version, PackageHandler.Bare.VersionComparer).First();
            }
        }

        /// <summary>
        /// Both bounds are inclusive, a null bound is open, and a null version or reference never
        /// matches.
        /// </summary>
        public static bool MatchesRange(this SemanticVersion packageVersion, PackageReference r)
        {
            if (packageVersion == null || r == null)
            {
                return false;
            }

            if (r.MinimumVersion != null && PackageHandler.Bare.VersionComparer.Compare(packageVersion, r.MinimumVersion) < 0)
            {
                return false;
            }

            if (r.MaximumVersion != null && PackageHandler.Bare.VersionComparer.Compare(packageVersion, r.MaximumVersion) > 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// "Static, permanent or virtual packages do not have a name, this method returns the packages GUID or name2 when no package name is set."
        /// </summary>
        /// <param name="packageInfo"></param>
        /// <returns></returns>
        public static string DisplayId(this PackageInfo packageInfo)
        {
            if (packageInfo == null)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(packageInfo.Name))
            {
                return packageInfo.Name;
            }
            // Prefers Id2 over the GUID, which is the opposite order to HashId.
            return packageInfo.Key.Id2 ?? packageInfo.Key.Id?.ToString();
        }

        /// <summary>
        /// "Static, permanent or virtual packages do not have a name, this method returns the packages GUID or name2 when no package name is set."
        /// </summary>
        /// <param name="packageKey"></param>
        /// <returns></returns>
        public static string DisplayId(this PackageKey packageKey)
        {
            if (packageKey == null)
            {
                return null;
            }
            return packageKey.Id2 ?? packageKey.Id?.ToString();
        }

        /// <summary>
        /// This method returns the id used to identify the given package key. It returns the id2 string or the GUID-string.
        /// </summary>
        /// <param name="packageKey"></param>
        /// <returns></returns>
        public static string HashId(this PackageKey packageKey)
        {
            // Use GUID or id2
            if (packageKey == null)
            {
                return null;
            }
            return packageKey.Id?.ToString() ?? packageKey.Id2;
        }

        /// <summary>
        /// Checks the <see cref="ArtifactId"/> has a key with an Id or Id2, and a valid version.
        /// </summary>
        /// <param name="packageId"></param>
        /// <returns></returns>
        public static bool Verify(this ArtifactId<PackageKey, SemanticVersion> packageId)
        {
            return packageId.Key.Verify() && packageId.Version != null;
        }

        /// <summary>
        /// Checks the <see cref="PackageKey"/> has Id or Id2.
        /// </summary>
        /// <param name="packageKey"></param>
        /// <returns></returns>
        public static bool Verify(this PackageKey packageKey)
        {
            // A key is valid when it has a GUID that is not empty or an Id2 that is not empty. A
            // null key throws.
            return packageKey.Id.HasValue && packageKey.Id.Value != Guid.Empty || !string.IsNullOrEmpty(packageKey.Id2);
        }

        /// <summary>
        /// Adds all <see cref="ArtifactId"/> from <paramref name="packages"/> to <paramref name="dictionary"/> if the given package is newer, or does not exist yet.
        /// </summary>
        /// <param name="dictionary"></param>
        /// <param name="packages"></param>
        public static void UpdateDictionary(this IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>> dictionary, IEnumerable<ArtifactId<PackageKey, SemanticVersion>> packages)
        {
            foreach (ArtifactId<PackageKey, SemanticVersion> package in packages)
            {
                // An entry is replaced only when the stored version is lower than the incoming
                // one. Keys are looked up with the dictionary's own comparer, not with
                // KeyEqualityComparer.
                if (!dictionary.ContainsKey(package.Key) || !IsEqualOrNewerVersionOf(dictionary[package.Key], package))
                {
                    dictionary[package.Key] = package;
                }
            }
        }

        public static bool IsEqualOrNewerVersionOf(this ArtifactId<PackageKey, SemanticVersion> packageId, ArtifactId<PackageKey, SemanticVersion> otherPackageId)
        {
            // A null version in packageId would be passed to the comparer, whose handling of null
            // is not defined here.
            return packageId != null && otherPackageId != null && packageId.Key.PackageKeyEquals(otherPackageId.Key) && packageId.Version.IsGreaterOrEqual(otherPackageId.Version);
        }

        public static bool IsGreaterOrEqual(this SemanticVersion x, SemanticVersion y)
        {
            return PackageHandler.Bare.VersionComparer.Compare(x, y) >= 0;
        }
    }
}
