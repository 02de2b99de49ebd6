/*
 * Converts a package dependency reference into JSON-serializable form: the referenced key, its
 * minimum and maximum versions, and whether the dependency is optional. Unlike the sibling DTOs,
 * its properties have public setters.
 */
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    using Deployment.Repository.Package.Metadata;

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class PackageReferenceData
    {
        [JsonProperty("Key")]
        public PackageKeyData Key { get; set; }

        [JsonProperty("MinimumVersion")]
        public PackageVersionData MinimumVersion { get; set; }

        [JsonProperty("MaximumVersion")]
        public PackageVersionData MaximumVersion { get; set; }

        [JsonProperty("Optional")]
        public bool Optional { get; set; }

        public PackageReferenceData()
        {
        }

        /// <summary>
        /// Each nested DTO is newly built from the matching part of the reference.
        /// </summary>
        public PackageReferenceData(PackageReference r)
        {
            Key = new PackageKeyData(r.Key);
            MinimumVersion = new PackageVersionData(r.MinimumVersion);
            MaximumVersion = new PackageVersionData(r.MaximumVersion);
            Optional = r.Optional;
        }
    }
}
