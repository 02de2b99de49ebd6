/*
 * Workflow action listing the sandbox root directories for prerequisite installation; it takes
 * nothing from earlier actions.
 */
using System.Collections.Generic;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action that installs all windows prerequisites.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InstallPrerequisitesAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_InstallPrerequisites; }

        [JsonProperty("SandboxRootDirs")]
        public List<string> SandboxRootDirs
        {
            get;
            set;
        }

        public InstallPrerequisitesAction(string sandboxRootDir)
        {
            SandboxRootDirs = new List<string> { sandboxRootDir };
        }
        /// <summary>
        /// Json.NET picks this constructor when deserializing, so the list comes from
        /// "SandboxRootDirs"; the string overload wraps a single directory.
        /// </summary>
        [JsonConstructor]
        public InstallPrerequisitesAction(List<string> sandboxRootDirs)
        {
            SandboxRootDirs = sandboxRootDirs;
        }

        /// <summary>
        /// Left empty because the directories are fixed at construction.
        /// </summary>
        public void SetInputs(IInstallerAction previousAction)
        {
        }
    }
}
