/*
 * Workflow action holding the sandbox directories whose gateways get installed, serialized with
 * opt-in JSON members.
 */
using System.Collections.Generic;
using System.Reflection.Metadata;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action that installs the sandbox gateway(s)
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InstallGatewayAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_InstallGateway; }

        [JsonProperty("SandboxDirectories")]
        public List<string> SandboxDirectories { get; set; }

        public InstallGatewayAction(string sandboxDirectory)
        {
            SandboxDirectories = new List<string> { sandboxDirectory };
        }
        /// <summary>
        /// Json.NET uses this constructor when deserializing, filling the list from
        /// "SandboxDirectories".
        /// </summary>
        [JsonConstructor]
        public InstallGatewayAction(List<string> sandboxDirectories)
        {
            SandboxDirectories = sandboxDirectories;
        }

        public void SetInputs(IInstallerAction previousAction)
        {
            // A preceding CreateSandboxAction always replaces the list with its single sandbox
            // directory, even if directories were set already.
            if (previousAction is CreateSandboxAction sandbox)
            {
                SandboxDirectories = new List<string> { sandbox.SandboxDirectory }; 
            }
        }
    }
}
