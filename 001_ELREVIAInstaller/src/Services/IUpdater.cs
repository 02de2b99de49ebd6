using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Self update of the installer engine; call CheckForUpdatesAsync, then DownloadUpdateAsync,
    /// then StartUpdate.
    /// </summary>
    public interface IUpdater
    {
        /// <summary>
        /// Default channel used for self updates.
        /// </summary>
        public const string Channel = "Releases";

        /// <summary>
        /// Check if there is a new version of the engine available
        /// </summary>
        Task<bool> CheckForUpdatesAsync(string updateChannel);

        /// <summary>
        /// If there is an update available, returns the version of the update, returns null otherwise
        /// </summary>
        Version GetUpdateVersion();

        /// <summary>
        /// Download the update promoted by CheckForUpdates, update its version property
        /// </summary>
        Task<string> DownloadUpdateAsync(IRepositoryProgress progress, CancellationToken cancellationToken);

        /// <summary>
        /// Actually do the update with the downloaded packages
        /// </summary>
        bool StartUpdate(CancellationToken cancellationToken);

        /// <summary>
        /// Declines the offered update.
        /// </summary>
        void DenyUpdate();
    }
}
