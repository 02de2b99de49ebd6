using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// Key and version come from the artifact id; Name adds a display name that is left out of JSON
    /// when null.
    /// </summary>
    public class PackageDescription : ArtifactId<PackageKey, SemanticVersion>
    {
        #region Properties

        [JsonProperty("Name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Name { get; set; }

        #endregion // Properties

        /// <summary>
        /// Initializes a new instance of the <see cref="PackageDescription"/> class.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="version">The version.</param>
        /// <param name="name">The name.</param>
        public PackageDescription(PackageKey key, SemanticVersion version, string name)
            : base(key, version)
        {
            Name = name;
        }
    }
}
