using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json.Serialization;
using Deployment.Installation.Package;

namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The global settings of the installer (settings.json in the content root).
    /// </summary>
    public sealed class Settings
    {
        public Settings()
        {
        }

        /// <summary>
        /// Copies the settings; the maps and lists are new objects, so changing them leaves the
        /// original untouched.
        /// </summary>
        public Settings(Settings other)
        {
            SetupChannel = other.SetupChannel;
            AddOnChannel = other.AddOnChannel;
            Installations = new Dictionary<string, InstallationSettings>(other.Installations ?? new());
            Sandboxes = new List<string>(other.Sandboxes ?? new());
            ExcludedSandboxes = new List<string>(other.ExcludedSandboxes ?? new());
            Culture = other.Culture;
            UseSystemProxy = other.UseSystemProxy;
            ProxyAddress = other.ProxyAddress;
            ProxyCredentials = other.ProxyCredentials;
            LastEssentialsCheck = other.LastEssentialsCheck;
            LastPatchCheck = other.LastPatchCheck;
            MostRecentUpdate = other.MostRecentUpdate;
            SkippedUpdateVersion = other.SkippedUpdateVersion;
            FilterTags = other.FilterTags == null ? null : new Dictionary<string, string>(other.FilterTags);
            AutoUpdateAfterInstallation = other.AutoUpdateAfterInstallation;
        }

        public string SetupChannel { get; set; } = "Releases";

        public string AddOnChannel { get; set; } = "Releases";

        /// <summary>
        /// Settings per installation, keyed by <see cref="InstallationInfoExtensions.Key"/>.
        /// </summary>
        public Dictionary<string, InstallationSettings> Installations { get; set; } = new();

        /// <summary>
        /// Registered sandbox folders; a folder also registers the sandboxes below it.
        /// </summary>
        public List<string> Sandboxes { get; set; } = new();

        /// <summary>
        /// Sandboxes below a registered folder that were removed from the list.
        /// </summary>
        public List<string> ExcludedSandboxes { get; set; } = new();

        public string Culture { get; set; }

        public bool UseSystemProxy { get; set; }

        public string ProxyAddress { get; set; }

        /// <summary>
        /// Kept in memory only, never written to the settings file.
        /// </summary>
        [JsonIgnore]
        public NetworkCredential ProxyCredentials { get; set; }

        public DateTime LastEssentialsCheck { get; set; }

        public DateTime LastPatchCheck { get; set; }

        public SetupIdSnapshot MostRecentUpdate { get; set; }

        public Version SkippedUpdateVersion { get; set; }

        /// <summary>
        /// Tag filters of the add-on view; null until the first filter is set.
        /// </summary>
        public Dictionary<string, string> FilterTags { get; set; }

        /// <summary>
        /// Whether a new installation's add-ons are updated right after it is installed.
        /// </summary>
        public bool AutoUpdateAfterInstallation { get; set; }
    }
}
