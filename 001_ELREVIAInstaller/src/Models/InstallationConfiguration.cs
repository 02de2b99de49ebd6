using System.Collections.Generic;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// Only members marked JsonProperty are serialized, and default values such as null are left
    /// out.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InstallationConfiguration
    {
        #region Properties

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        [JsonProperty("Version", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the packages.
        /// </summary>
        /// <value>The packages.</value>
        [JsonProperty("Packages", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public IEnumerable<PackageDescription> Packages { get; set; }

        #endregion // Properties

    }
}
