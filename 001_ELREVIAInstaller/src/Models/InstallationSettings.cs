/*
 * Holds per-installation settings: update channels, update mode, recent update records, check
 * times, the frozen flag and a custom display name.
 */
using System;
using System.Collections.Generic;
using Deployment.Installation.Package;

namespace ELREVIA.Installer.Models
{
    public sealed class InstallationSettings
    {
        public InstallationSettings()
        {
        }

        /// <summary>
        /// Copies only the two channels. Update mode, history, timestamps, the frozen flag and the
        /// name keep their defaults.
        /// </summary>
        public InstallationSettings(InstallationSettings other)
        {
            SetupChannel = other.SetupChannel;
            AddOnChannel = other.AddOnChannel;
        }

        public string SetupChannel { get; set; }

        public string AddOnChannel { get; set; }

        public UpdateMode.Mode UpdateMode { get; set; }

        public Dictionary<string, string> MostRecentUpdates { get; set; }

        public SetupIdSnapshot MostRecentPatch { get; set; }

        public DateTime LastUpdateCheck { get; set; }

        public DateTime LastCliPackageUpdateCheck { get; set; }

        public DateTime LastCliPatchCheck { get; set; }

        public bool IsFrozen { get; set; }

        /// <summary>
        /// When null or empty, Installation.InstallationName falls back to the info name.
        /// </summary>
        public string InstallationName { get; set; }
    }
}
