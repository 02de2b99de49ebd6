/*
 * Copies the six components of a semantic version into a JSON-serializable object: numeric major,
 * minor, patch and revision, plus the release and metadata strings.
 */
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    using Deployment.Repository.Versioning;

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class PackageVersionData
    {
        [JsonProperty("Major")]
        public int Major { get; }

        [JsonProperty("Minor")]
        public int Minor { get; }

        [JsonProperty("Patch")]
        public int Patch { get; }

        [JsonProperty("Revision")]
        public int Revision { get; }

        [JsonProperty("Release")]
        public string Release { get; }

        [JsonProperty("Metadata")]
        public string Metadata { get; }

        /// <summary>
        /// Leaves every number at zero and both strings null.
        /// </summary>
        public PackageVersionData()
        {
        }

        /// <summary>
        /// A plain field-by-field copy with no validation or normalization, so the output mirrors
        /// the source exactly.
        /// </summary>
        public PackageVersionData(SemanticVersion source)
        {
            Major = source.Major;
            Minor = source.Minor;
            Patch = source.Patch;
            Revision = source.Revision;
            Release = source.Release;
            Metadata = source.Metadata;
        }
    }
}
