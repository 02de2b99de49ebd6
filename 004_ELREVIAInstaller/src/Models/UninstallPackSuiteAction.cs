using System.Collections.Generic;
using System.Linq;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;
using Newtonsoft.Json;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The workflow action that uninstalls a pack suite: its packages and add-ons, except the
    /// add-ons the installation still uses.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public sealed class UninstallPackSuiteAction : IInstallerAction
    {
        public string Name { get => Resources.ActionName_UninstallPackages; }

        /// <summary>
        /// The installation path; when null it is taken from the previous step.
        /// </summary>
        [JsonProperty("DirPath")]
        public string DirPath { get; set; }

        [JsonProperty("AddOns")]
        public List<PackageInfo> AddOns { get; }

        [JsonProperty("Packages")]
        public List<PackageInfo> Packages { get; }

        public UninstallPackSuiteAction(string dirPath, IEnumerable<PackageInfo> addOns, IEnumerable<PackageInfo> packages)
        {
            DirPath = dirPath;
            AddOns = addOns?.ToList() ?? new List<PackageInfo>();
            Packages = packages?.ToList() ?? new List<PackageInfo>();
        }

        public void SetInputs(IInstallerAction previousAction)
        {
            DirPath ??= previousAction switch
            {
                CreateInstallationAction install => install.OutputInstallationPath,
                InstallPackagesAction packageInstall => packageInstall.InstallationPath,
                UninstallPackagesAction packageUninstall => packageUninstall.InstallationPath,
                _ => null
            };
        }
    }
}
