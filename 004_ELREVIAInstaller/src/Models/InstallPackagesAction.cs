using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action to install a specific package
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class InstallPackagesAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_InstallPackages; }

        /// <summary>
        /// Has only a getter; on load Newtonsoft.Json fills the list that the constructor created.
        /// </summary>
        [JsonProperty("Packages")]
        public List<PackageInfo> Packages { get; }

        [JsonProperty("PackageFiles")]
        public List<string> PackageFiles { get; }

        /// <summary>
        /// If the package is not in the local repository it is downloaded from the reference repository on the given channel
        /// </summary>
        [JsonProperty("Channel")]
        public string Channel { get; }

        /// <summary>
        /// The installation path
        /// </summary>
        [JsonProperty("InstallationPath")]
        public string InstallationPath { get; set; }

        [JsonProperty("IncludeDependencies")]
        public bool IncludeDependencies { get; set; }

        /// <summary>
        /// No user interaction during installation
        /// </summary>
        [JsonProperty("Silent")]
        public bool Silent { get; set; }

        [JsonProperty("Requires64Bit")]
        public bool Requires64Bit { get; set; } = false;

        [JsonProperty("HideInUI")]
        public bool HideInUI { get; set; } = false;

        /// <summary>
        /// The JSON name differs from the property name, so renaming either one breaks saved
        /// workflows.
        /// </summary>
        [JsonProperty("UserEnvironmentVariables")]
        public string UserEnvironmentVariableFile { get; set; } = null;

        /// <summary>
        /// Specifies, whether an ETS/ELREVIA package references other packages in UI, 
        /// or whether it requires them only technically
        /// <para>
        /// If set to <c>true</c>, the package references are removed prior to package installation
        /// </para>
        /// </summary>
        [JsonProperty("HideReferencesInUI")]
        public bool HideReferencesInUI { get; set; } = false;

        /// <summary>
        /// Null packages or package files become empty lists, so later code can always enumerate
        /// them.
        /// </summary>
        public InstallPackagesAction(IEnumerable<PackageInfo> packages, IEnumerable<string> packageFiles, string channel, bool includeDependencies, bool silent)
        {
            Packages = packages?.ToList() ?? new List<PackageInfo>();
            PackageFiles = packageFiles?.ToList() ?? new List<string>();
            Channel = channel;
            IncludeDependencies = includeDependencies;
            Silent = silent;
        }

        /// <summary>
        /// Each branch copies a path only when InstallationPath is still null, so an explicit path
        /// is never replaced. After a sandbox step, the sandbox directory is used as the
        /// installation path.
        /// </summary>
        public void SetInputs(IInstallerAction previousAction)
        {
            if (previousAction is CreateInstallationAction install)
            {
                if(InstallationPath == null)
                {
                    InstallationPath = install.OutputInstallationPath;
                }
            }
            else if (previousAction is InstallPackagesAction packageInstall)
            {
                if (InstallationPath == null)
                {
                    InstallationPath = packageInstall.InstallationPath;
                    // Requires64Bit is copied only from an earlier package install, and only when
                    // the path is inherited as well, so a chain of installs keeps the bitness of
                    // the first one.
                    Requires64Bit = packageInstall.Requires64Bit;
                }
            }
            else if (previousAction is UninstallPackagesAction uninstall)
            {
                if (InstallationPath == null)
                {
                    InstallationPath = uninstall.InstallationPath;
                }
            }
            else if (previousAction is CreateSandboxAction createSandbox)
            {
                if (InstallationPath == null)
                {
                    InstallationPath = createSandbox.SandboxDirectory;
                }
            }
        }
    }
}
