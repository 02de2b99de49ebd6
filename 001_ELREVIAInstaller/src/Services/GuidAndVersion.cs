/*
 * Pairs a type or plug-in Guid with an optional Version, compares pairs by value, and turns a pair
 * into repository search criteria. ToTypeSearchCriteria looks for plug-ins containing a type with
 * this Guid, while ToPluginSearchCriteria looks for a plug-in with this Guid. Both drop the
 * version filter when Version is null or all zeros. When installerVersion is given, both add a
 * required-installer range with no lower bound and installerVersion as its upper bound.
 */
using System.Diagnostics;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;

namespace ELREVIA.Installer.Services
{
    [DebuggerDisplay("{Guid} {Version}")]
    public class GuidAndVersion
    {
        public GuidAndVersion(Guid guid, Version version)
        {
            Guid = guid;
            Version = version;
        }

        public Guid Guid { get; }
        public Version Version { get; }

        public bool HasEmptyVersion()
        {
            // trivial check first
            if (Version == null)
                return true;

            // old argorithm: also true if an old invalid parsed version is set
            return Version.Major < 1 && Version.Minor < 1 && Version.Build < 1 && Version.Revision < 1;
        }

        public override int GetHashCode()
        {
            // XORs the two hashes, with a null Version adding 0, so pairs that Equals treats as
            // equal hash alike.
            return Guid.GetHashCode() ^ (Version?.GetHashCode() ?? 0);
        }

        public override bool Equals(object obj)
        {
            // The as-cast also accepts derived instances, so a plain pair equals an
            // IgnorableGuidAndVersion with the same Guid and Version.
            var other = obj as GuidAndVersion;
            if (other == null)
                return false;

            if (Guid.Equals(other.Guid))
                return Version != null ? Version.Equals(other.Version) : other.Version == null;
            else
            {
                return false;
            }
        }

        public PackageSearchCriteria ToTypeSearchCriteria(SemanticVersion installerVersion)
        {
            // Version's == operator compares by value, so the 2-, 3- and 4-part zero versions all
            // select the unversioned search, while 2.1 falls through to the versioned one.
            if (Version == null || Version == new Version(0, 0, 0, 0) || Version == new Version(0, 0, 0) || Version == new Version(0, 0))
            {
                return new PackageSearchCriteria()
                {
                    PlugIns = new List<PackageSearchPlugIn>() {
                            new PackageSearchPlugIn()
                            {
                                // Here the Guid identifies a type inside a plug-in, not the
                                // plug-in itself.
                                Types = new List<PackageSearchType>() {
                                        new PackageSearchType()
                                        {
                                            Guid = Guid
                                        }
                                }
                            }
                        },
                    RequiredInstallerVersionRange = installerVersion != null ? new VersionRange<SemanticVersion>(null, installerVersion, PackageHandler.Bare.VersionComparer) : null
                };
            }
            else
            {
                return new PackageSearchCriteria()
                {
                    PlugIns = new List<PackageSearchPlugIn>() {
                            new PackageSearchPlugIn()
                            {
                                Types = new List<PackageSearchType>() {
                                        new PackageSearchType()
                                        {
                                            Guid = Guid
                                        }
                                },
                                Version = Version
                            }
                        },
                    RequiredInstallerVersionRange = installerVersion != null ? new VersionRange<SemanticVersion>(null, installerVersion, PackageHandler.Bare.VersionComparer) : null
                };
            }
        }

        /// <summary>
        /// Same structure as ToTypeSearchCriteria, except the Guid identifies the plug-in directly.
        /// </summary>
        public PackageSearchCriteria ToPluginSearchCriteria(SemanticVersion installerVersion)
        {
            if (Version == null || Version == new Version(0, 0, 0, 0) || Version == new Version(0, 0, 0) || Version == new Version(0, 0))
            {
                return new PackageSearchCriteria()
                {
                    PlugIns = new List<PackageSearchPlugIn>() {
                            new PackageSearchPlugIn()
                            {
                                Guid = Guid
                            }
                        },
                    RequiredInstallerVersionRange = installerVersion != null ? new VersionRange<SemanticVersion>(null, installerVersion, PackageHandler.Bare.VersionComparer) : null
                };
            }
            else
            {
                return new PackageSearchCriteria()
                {
                    PlugIns = new List<PackageSearchPlugIn>() {
                            new PackageSearchPlugIn()
                            {
                                // Only this branch filters the plug-in by version.
                                Guid = Guid,
                                Version = Version
                            }
                        },
                    RequiredInstallerVersionRange = installerVersion != null ? new VersionRange<SemanticVersion>(null, installerVersion, PackageHandler.Bare.VersionComparer) : null
                };
            }
        }


    }
}
