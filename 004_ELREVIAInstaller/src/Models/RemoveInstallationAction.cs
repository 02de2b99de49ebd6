/*
 * Workflow action naming the installation directory to remove. When it is built with a null path,
 * it takes the path from the preceding action in the workflow.
 */
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action to remove an installation
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class RemoveInstallationAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_RemoveInstallation; }

        /// <summary>
        /// The installation path
        /// </summary>
        [JsonProperty("InstallationPath")]
        public string InstallationPath { get; private set; } = null;

        public RemoveInstallationAction(string installationPath)
        {
            InstallationPath = installationPath;
        }

        /// <summary>
        /// Only fills a null path, so an explicit path is never overwritten. The path comes from a
        /// CreateInstallationAction's output path or an InstallPackagesAction's path. After a
        /// CreateSandboxAction, it is the installation the sandbox was created from, not the
        /// sandbox itself. Other preceding actions leave the path null.
        /// </summary>
        public void SetInputs(IInstallerAction previousAction)
        {
            if (previousAction is CreateInstallationAction install)
            {
                if (InstallationPath == null)
                {
                    InstallationPath = install.OutputInstallationPath;
                }
            }
            else if (previousAction is InstallPackagesAction packageInstall)
            {
                if (InstallationPath == null)
                {
                    InstallationPath = packageInstall.InstallationPath;
                }
            }
            else if (previousAction is CreateSandboxAction createSandbox && InstallationPath == null)
            {
                InstallationPath = createSandbox.InstallationPath;
            }
        }
    }
}
