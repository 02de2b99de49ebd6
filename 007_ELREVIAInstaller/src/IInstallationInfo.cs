using System;
using System.Collections.Generic;

namespace ELREVIA.Installer
{
    /// <summary>
    /// Describes one installed product instance and its directory layout.
    /// </summary>
    public interface IInstallationInfo
    {
        IProductId ProductId { get; }

        Guid InstallationId { get; }

        string Name { get; }

        string Location { get; }

        string RootDirectory { get; }

        /// <summary>
        /// This equals RootDirectory unless the installation is an additional folder.
        /// </summary>
        string AdditionalRootDirectory { get; }

        string RelativeProfilesPath { get; }

        string RelativePluginsPath { get; }

        string RelativeCommonPath { get; }

        string ExecutableFileName { get; }

        /// <summary>
        /// Returns a copy of the installation under another name.
        /// </summary>
        IInstallationInfo Duplicate(string name);

        /// <summary>
        /// Called to select a profile from a list of available profiles. 
        /// All profile files are scanned in the profiles directory and ELREVIA looks up the profileName property in the file.
        /// </summary>
        /// <param name="availableProfiles">The names of the available profiles for the specified product version. No order is guaranteed. These are "real" profile names and not file names.</param>
        /// <param name="executableName">The name of the executable (ELREVIA or ELREVIAControl)</param>
        /// <param name="context">The context where this method was called.</param>
        string SelectProfile(IEnumerable<string> availableProfiles, string executableName, StartupContext context);
    }
}
