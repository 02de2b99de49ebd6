/*
 * Workflow action carrying a root directory and the service name to set as the sandbox's default
 * gateway service.
 */
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action that sets sandbox default gateway(s) service(s) name(s)
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SetDefaultGatewayServiceAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_SetDefaultGatewayService; }

        /// <summary>
        /// Without JsonProperty, opt-in serialization skips ServiceName; only RootDirectory appears
        /// in JSON.
        /// </summary>
        public string ServiceName { get; set; }

        [JsonProperty("RootDirectory")]
        public string RootDirectory { get; }

        public SetDefaultGatewayServiceAction(string rootDirectory, string serviceName)
        {
            ServiceName = serviceName;
            RootDirectory = rootDirectory;
        }

        /// <summary>
        /// Takes nothing from previous actions.
        /// </summary>
        public void SetInputs(IInstallerAction previousAction)
        {
        }
    }
}
