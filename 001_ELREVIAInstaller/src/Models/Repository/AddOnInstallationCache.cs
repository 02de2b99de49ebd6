using System.Collections.Concurrent;

namespace ELREVIA.Installer.Models.Repository
{
    /// <summary>
    /// What is known about the installation of one add-on, per version.
    /// </summary>
    public sealed class AddOnInstallationCache
    {
        /// <summary>
        /// Keyed by the version's string form.
        /// </summary>
        public ConcurrentDictionary<string, AddOnVersionInstallationCache> VersionInstallationCaches { get; } = new();
    }

    /// <summary>
    /// What is known about the installation of one add-on version.
    /// </summary>
    public sealed class AddOnVersionInstallationCache
    {
    }
}
