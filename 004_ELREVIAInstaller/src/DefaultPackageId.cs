/*
 * Holds a package's Guid id, secondary identifier and version. It is built either from raw values
 * or from a repository artifact id, whose semantic version is converted to a System.Version.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer
{
    internal sealed class DefaultPackageId : IPackageId
    {
        public Guid Id { get; }

        public string Id2 { get; }

        public Version Version { get; }

        public DefaultPackageId(Guid id, string id2, Version version)
        {
            Id = id;
            Id2 = id2;
            // A null version throws, while a null id2 is accepted as it is.
            Version = version ?? throw new ArgumentNullException(nameof(version));
        }

        public DefaultPackageId(ArtifactId<PackageKey, SemanticVersion> id)
        {
            if (id is null)
                throw new ArgumentNullException(nameof(id));
            // The key's nullable Guid must have a value, because it is unwrapped below.
            if (id.Key.Id is null)
                throw new ArgumentException("Id of package key must not be null", nameof(id));

            Id = id.Key.Id.Value;
            Id2 = id.Key.Id2;
            Version = id.Version.ToVersion();
        }
    }
}
