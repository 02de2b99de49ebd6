using System.Collections.Generic;
using System.Threading.Tasks;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services.Update
{
    /// <summary>
    /// Finds newer versions of setups and packages.
    /// </summary>
    public interface IUpdateService
    {
        /// <summary>
        /// Get the newest version of the essentials setup
        /// </summary>
        Task<ArtifactId<SetupKey, SetupVersion>> GetNewestEssentialsVersion(ISetupRepository repository);

        /// <summary>
        /// Searches for all versions of a specific package version and returns its compatible version of the given channel. Taking the specified UpdateMode into account.
        /// </summary>
        /// <param name="key">The package key (the name of the package)</param>
        /// <param name="baseVersion">The package version</param>
        /// <param name="packageRepositoryName">The name of the package repository</param>
        /// <returns>A list of versions that can be updated too.</returns>
        Task<IEnumerable<ArtifactId<PackageKey, SemanticVersion>>> SearchForUpdates(PackageKey key, SemanticVersion baseVersion, string packageRepositoryName);

        /// <summary>
        /// Starts an update check at once rather than waiting for the schedule.
        /// </summary>
        void TriggerUpdateCheck();
    }
}
