using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action to create a sandbox from an installation
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CreateSandboxAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_CreateSandbox; }

        /// <summary>
        /// The optional root directory for sandboxes
        /// </summary>
        [JsonProperty("SandboxDirectory")]
        public string SandboxDirectory { get; set; }
        /// <summary>
        /// The installation to create the sandbox from
        /// </summary>
        [JsonProperty("InstallationPath")]
        public string InstallationPath { get; set; }
        /// <summary>
        /// Not documented, but serialised with the other inputs and set by the constructor.
        /// </summary>
        [JsonProperty("SandboxName")]
        public string SandboxName { get; set; }

        public CreateSandboxAction(string sandboxDirectory, string sandboxName)
        {
            SandboxDirectory = sandboxDirectory;
            SandboxName = sandboxName;
        }

        /// <summary>
        /// Fills InstallationPath only while it is still null, so a path set by hand or loaded from
        /// JSON always wins. Any other kind of previous action leaves it unchanged.
        /// </summary>
        public void SetInputs(IInstallerAction previousAction)
        {
            if (previousAction is CreateInstallationAction install && InstallationPath == null)
            {
                InstallationPath = install.OutputInstallationPath;
            }
            else if (previousAction is InstallPackagesAction packageInstall && InstallationPath == null)
            {
                InstallationPath = packageInstall.InstallationPath;
            }
        }
    }
}
