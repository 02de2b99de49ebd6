using System;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Provides the the configuration and settings files from this installation/sandbox and the global system folder
    /// </summary>
    public interface ISettingsProvider
    {
        /// <summary>
        /// Get the settings for the given installation (or the currently selected one if the argument is null)
        /// </summary>
        /// <param name="installationInfo">The installation for which to retrieve settings gained from the ``installation.settings`` settings-file</param>
        Settings GetSettings(IInstallationInfo installationInfo = null);

        /// <summary>
        /// Modify the given settings-object and save it according to the result of the given function
        /// </summary>
        /// <param name="update">Function with the settings-object as its parameter: If the function returns true, the settings are saved to the sandbox, otherwise not</param>
        /// <param name="installationInfo">The installation for which to update the settings (or the currently selected one if the argument is null)</param>
        void UpdateSettings(Func<Settings, bool> update, IInstallationInfo installationInfo = null);

        /// <summary>
        /// Global configuration that does not belong to any single installation.
        /// </summary>
        Config GetConfig();

        /// <summary>
        /// Changes the settings of a sandbox installation; the update decides by its return value
        /// whether they are saved.
        /// </summary>
        void UpdateSandBoxSettings(IInstallationInfo installationInfo, Func<InstallationSettings, bool> update);

        /// <summary>
        /// Same as the overload above, but selects the sandbox by its root folder.
        /// </summary>
        void UpdateSandBoxSettings(string sandBoxRootDir, Func<InstallationSettings, bool> update);

        /// <summary>
        /// Search for all sandboxrootfolders and reload their settings when being read next time
        /// </summary>
        void InvalidateCache();
    }
}
