/*
 * Carries a package key's two identifiers in a JSON-serializable form.
 */
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    using System;

    using Deployment.Repository.Package;

    [JsonObject(MemberSerialization.OptIn)]
    public sealed class PackageKeyData
    {
        [JsonProperty("Id")]
        public Guid Id { get; }

        [JsonProperty("Id2")]
        public string Id2 { get; }

        public PackageKeyData()
        {
        }

        public PackageKeyData(PackageKey source)
        {
            // source.Id is nullable but this property is not, so a null id is written as
            // Guid.Empty.
            Id = source.Id ?? Guid.Empty;
            Id2 = source.Id2;
        }
    }
}
