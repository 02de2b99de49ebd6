using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action to uninstall all packages that are installed
    /// <para>
    /// ELREVIA: This needs to be done so that the deletion of the installation directories works
    /// ETS: Does not work really well and needs testing because some packages can not be uninstalled this way
    /// </para>
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class UninstallPackagesAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_UninstallPackages; }

        [JsonProperty("Packages")]
        public List<PackageInfo> Packages { get; }

        /// <summary>
        /// May be left null, in which case SetInputs takes it from an earlier install, package
        /// install or uninstall step.
        /// </summary>
        [JsonProperty("InstallationPath")]
        public string InstallationPath { get; set; } // Can be null, when retrieve from previous action

        [JsonProperty("Silent")]
        public bool Silent { get; set; }

        /// <summary>
        /// A null packages argument becomes an empty list. The installation path is not a
        /// constructor argument and has to come from JSON or from SetInputs.
        /// </summary>
        public UninstallPackagesAction(IEnumerable<PackageInfo> packages, bool silent)
        {
            Packages = packages?.ToList() ?? new List<PackageInfo>();
            Silent = silent;
        }

        /// <summary>
        /// Any step type not listed here, such as a sandbox step, leaves InstallationPath null.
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
            else if (previousAction is UninstallPackagesAction packageUninstall)
            {
                if (InstallationPath == null)
                {
                    InstallationPath = packageUninstall.InstallationPath;
                }
            }
        }
    }
}
