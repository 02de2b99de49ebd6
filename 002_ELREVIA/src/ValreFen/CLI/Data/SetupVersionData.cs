/*
 * Represents a setup version (patch, hotfix and build numbers plus an annotation) as a
 * JSON-serializable object. The debugger shows values 1, 2 and 3 as "Patch 1 Hotfix 2 Build 3".
 */
using Newtonsoft.Json;

namespace ValreFen.CLI.Data
{
    using System.Diagnostics;

    using Deployment.Repository.Setup;

    [JsonObject(MemberSerialization.OptIn)]
    [DebuggerDisplay("Patch {Patch} Hotfix {Hotfix} Build {Build}")]
    public sealed class SetupVersionData
    {
        [JsonProperty("Patch")]
        public int Patch { get; }

        [JsonProperty("Hotfix")]
        public int Hotfix { get; }

        [JsonProperty("Build")]
        public int Build { get; }

        [JsonProperty("Annotation")]
        public string Annotation { get; }

        /// <summary>
        /// Leaves the numbers at zero and Annotation null.
        /// </summary>
        public SetupVersionData()
        {
        }

        /// <summary>
        /// Copies each component as is, so a null annotation stays null in the output.
        /// </summary>
        public SetupVersionData(SetupVersion version)
        {
            Patch = version.Patch;
            Hotfix = version.Hotfix;
            Build = version.Build;
            Annotation = version.Annotation;
        }
    }
}
