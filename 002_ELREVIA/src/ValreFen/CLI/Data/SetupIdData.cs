/*
 * Flattens a setup artifact id into key and version DTOs for JSON output, the setup counterpart of
 * PackageIdData.
 */
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    using Deployment.Repository;
    using Deployment.Repository.Setup;

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SetupIdData
    {
        [JsonProperty("Key")]
        public SetupKeyData Key { get; }

        [JsonProperty("Version")]
        public SetupVersionData Version { get; }

        /// <summary>
        /// Leaves Key and Version null.
        /// </summary>
        public SetupIdData()
        {
        }

        public SetupIdData(ArtifactId<SetupKey, SetupVersion> setupId)
        {
            Key = new SetupKeyData(setupId.Key);
            Version = new SetupVersionData(setupId.Version);
        }
    }
}
