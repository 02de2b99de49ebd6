using System;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Deployment.Repository;
using Deployment.Repository.Setup;
using JsonSubTypes;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action to create an installation of a specific product
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class CreateInstallationAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_CreateInstallation; }

        /// <summary>
        /// The id of the setup (i.e. the setup program to download or the category in the local package repository)
        /// </summary>
        [JsonProperty("ProductId")]
        public string ProductId { get; set; }

        /// <summary>
        /// The path to the directory where the installation is created
        /// </summary>
        [JsonProperty("TargetLocation")]
        public string TargetLocation { get; set; }

        /// <summary>
        /// The name of the installation
        /// </summary>
        [JsonProperty("InstallationName")]
        public string InstallationName { get; set; }

        /// <summary>
        /// The channel of the server where to download the setup 
        /// </summary>
        [JsonProperty("Channel")]
        public string Channel { get; set; }

        /// <summary>
        /// The channel of the server where to download the add-on setup 
        /// </summary>
        [JsonProperty("AddOnChannel")]
        public string AddOnChannel { get; set; }

        /// <summary>
        /// The installation is supposed to be done without packages (setup -noPackages)
        /// </summary>
        [JsonProperty("NoPackages")]
        public bool NoPackages { get; set; }

        /// <summary>
        /// Bypass the setup.exe's check for a valid package manager and updates a potentially installed older version
        /// </summary>
        [JsonProperty("NoPackageManagerUpdate")]
        public bool NoPackageManagerUpdate { get; set; }

        /// <summary>
        /// The installation is done without asking the user
        /// </summary>
        [JsonProperty("Silent")]
        public bool Silent { get; set; }

        /// <summary>
        /// Lets old JSON that still carries SetupId load: the setter converts it into ProductId
        /// only when ProductId is still null, and the getter returns null so the property is
        /// written as null rather than as a real SetupId.
        /// </summary>
        [Obsolete("Replaced by ProductId")]
        [JsonProperty("SetupId")]
        private ArtifactId<SetupKey, SetupVersion> SetupId { 
            get => null; 
            set { 
                if (ProductId == null)
                {
                    ProductId = value?.ToProductId()?.ProductIdString();
                }
            } 
        }

        /// <summary>
        /// If <see langword="true"/> target specific packages are installed in separate repositories,
        /// otherwise they are installed in the global repository
        /// </summary>
        [JsonProperty("SeparateRepositories")]
        public bool SeparateRepositories { get; set; }
        /// <summary>
        /// If <see langword="true"/> the tool will execute Install.cmd also when Silent = false
        /// </summary>
        [JsonProperty("InstallServices")]
        public bool InstallServices { get; set; }

        /// <summary>
        /// Set while the workflow runs and never serialised; later actions read it in their
        /// SetInputs to learn where the installation went.
        /// </summary>
        [JsonIgnore]
        public string OutputInstallationPath { get; set; } // Result of the action

        /// <summary>
        /// The productId argument must not be null, because its ProductIdString is read before any
        /// field is set.
        /// </summary>
        public CreateInstallationAction(IProductId productId, string targetLocation, string installationName, string channel, bool noPackages, bool silent, bool installServices, string addOnChannel = null)
        {
            ProductId = productId.ProductIdString();
            TargetLocation = targetLocation;
            InstallationName = installationName;
            Channel = channel;
            NoPackages = noPackages;
            Silent = silent;
            AddOnChannel = addOnChannel;
            InstallServices = installServices;
        }
        /// <summary>
        /// Converts the legacy setup id and delegates, so both constructors fill exactly the same
        /// properties.
        /// </summary>
        public CreateInstallationAction(ArtifactId<SetupKey, SetupVersion> setupId, string targetLocation, string installationName, string channel, bool noPackages, bool silent, bool installServices, string addOnChannel = null)
            : this(setupId.ToProductId(), targetLocation, installationName, channel, noPackages, silent, installServices, addOnChannel)
        {
        }

        /// <summary>
        /// Parameterless constructor used when the action is read back from JSON; every property
        /// starts unset.
        /// </summary>
        public CreateInstallationAction() { }

        /// <summary>
        /// The first action of a workflow takes nothing from the step before it.
        /// </summary>
        public void SetInputs(IInstallerAction previousAction)
        {
        }
    }
}
