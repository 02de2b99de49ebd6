/*
 * Represents a setup key (bitness, product and generation) as a JSON-serializable object. The
 * debugger shows it as, for example, "Product Generation 64Bit" when Bit is 64.
 */
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    using System.Diagnostics;

    using Deployment.Repository.Setup;

    [JsonObject(MemberSerialization.OptIn)]
    [DebuggerDisplay("{Product} {Generation} {Bit}Bit")]
    public sealed class SetupKeyData
    {
        [JsonProperty("Bit")]
        public int Bit { get; }

        [JsonProperty("Product")]
        public string Product { get; }

        [JsonProperty("Generation")]
        public string Generation { get; }

        /// <summary>
        /// Leaves Bit at zero and both strings null.
        /// </summary>
        public SetupKeyData()
        {
        }

        public SetupKeyData(SetupKey key)
        {
            Bit = key.Bit;
            Product = key.Product;
            Generation = key.Generation;
        }
    }
}
