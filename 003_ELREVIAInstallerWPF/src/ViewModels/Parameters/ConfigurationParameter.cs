/*
 * Groups the settings for a configuration step into one mutable object: channel, product key,
 * version, architecture, and add-on lists from two sources.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.ViewModels.Apps;
using System.Collections.Generic;

namespace ELREVIA.Installer.WPF.ViewModels.Parameters
{
    public class ConfigurationParameter
    {
        public string AddOnChannel { get; set; }
        public IProductKey Setup { get; set; }
        public IProductId Version { get; set; }
        public int Architecture { get; set; }
        public IEnumerable<PackageInfo> AddOns { get; set; }
        public IEnumerable<AddOn> AddOnsFromInstallation { get; set; }
        /// <summary>
        /// Can be set only during initialization and is false when omitted.
        /// </summary>
        public bool HideServerIcon { get; init; } = false;
    }
}
