/*
 * Flattens a package artifact id into a key DTO and a version DTO for JSON output. Because
 * serialization is opt-in, only the two attributed properties are written.
 */
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    using Deployment.Repository;
    using Deployment.Repository.Package;
    using Deployment.Repository.Versioning;

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class PackageIdData
    {
        [JsonProperty("Key")]
        public PackageKeyData Key { get; }

        [JsonProperty("Version")]
        public PackageVersionData Version { get; }

        /// <summary>
        /// Leaves Key and Version null.
        /// </summary>
        public PackageIdData()
        {
        }

        public PackageIdData(ArtifactId<PackageKey, SemanticVersion> source)
        {
            Key = new PackageKeyData(source.Key);
            Version = new PackageVersionData(source.Version);
        }
    }
}
