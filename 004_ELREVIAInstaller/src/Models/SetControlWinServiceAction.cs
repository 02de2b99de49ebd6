/*
 * Workflow action carrying a root directory and a service name for setting a sandbox control
 * service's start type.
 */
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action that sets sandbox control-win-service(s) starttype
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class SetControlWinServiceAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_SetControlWinService; }

        /// <summary>
        /// Without JsonProperty, opt-in serialization neither writes nor reads ServiceName; only
        /// RootDirectory goes to JSON.
        /// </summary>
        public string ServiceName { get; set; }

        [JsonProperty("RootDirectory")]
        public string RootDirectory { get; }

        public SetControlWinServiceAction(string rootDirectory, string serviceName)
        {
            RootDirectory = rootDirectory;
            ServiceName = serviceName;
        }

        /// <summary>
        /// Takes nothing from previous actions.
        /// </summary>
        public void SetInputs(IInstallerAction previousAction)
        {
        }
    }
}
