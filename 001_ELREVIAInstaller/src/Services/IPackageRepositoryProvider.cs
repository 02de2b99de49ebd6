using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;
using Microsoft.Extensions.Hosting;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Gives access to package repositories by channel and runs as a hosted service, so it is
    /// started and stopped with the host.
    /// </summary>
    public interface IPackageRepositoryProvider : IRepositoryProvider<IPackageRepository, PackageKey, SemanticVersion, PackageSearchCriteria>, IHostedService
    {
        /// <summary>
        /// Prefix that marks an optional entry.
        /// </summary>
        public const string PrefixOptional = "[OPTIONAL]";

        /// <summary>
        /// Prefix that marks a local entry.
        /// </summary>
        public const string PrefixLocal = "[LOCAL]";

        /// <summary>
        /// Loads the add-on description for one package version from the repository.
        /// </summary>
        Task<AddOn> GetAddOn(IPackageRepository repository, PackageKey key, SemanticVersion version,
            IRepositoryProgress progress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get a package (coming from a repository)
        /// </summary>
        /// <param name="packageId">id</param>
        /// <returns>filepath of the package if found, "" otherwise</returns>
        Task<string> GetPackage(IPackageRepository repository, ArtifactId<PackageKey, SemanticVersion> packageId, IRepositoryProgress progress = null, CancellationToken cancellationToken = default, string targetFolder = null);

        /// <summary>
        /// Get a package (coming from a repository)
        /// </summary>
        /// <param name="packageId">id</param>
        /// <param name="overwrite">if the file already exists it will be overwritten</param>
        /// <returns>filepath of the package if found, "" otherwise</returns>
        Task<string> GetPackage(IPackageRepository repository, ArtifactId<PackageKey, SemanticVersion> packageId, IRepositoryProgress progress, CancellationToken cancellationToken, bool overwrite, string targetFolder = null);

        /// <summary>
        /// The last (if any) error that occurred in a background fetch operation.
        /// </summary>
        Exception LastError { get; set; }
        
        /// <summary>
        /// Browse data for the channel, grouped so that each entry holds all versions of one
        /// package key.
        /// </summary>
        Task<List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>>> GetBrowseDataAsync(string channel, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Calculates all dependencies recursively for the supplied packages and adds them.
        /// Dependencies that would update an already installed package to a newer version are usually not added.
        /// Exceptions are AddOns of type Preset and if the right bit of CrossVersionUpdateFlags is set to 1 (See AddOn definitions)
        /// </summary>
        /// <param name="packages">list of packages for which the dependencies have to be calculated</param>
        /// <param name="exclude">key-value pair of packages that should not be included in the resolution</param>
        /// <param name="progress">status updates can be put here</param>
        /// <param name="cancellationToken">stops the resolving operation</param>
        /// <param name="hideInUI">true if referenced packages should not be displayed in the list of packages</param>
        /// <returns>true iff the resolving process was not aborted</returns>
        Task<bool> ResolveAllDependenciesAsync(IPackageRepository repository, ILocalPackageHandler packageHandler,
            IList<PackageInfo> packages, IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>> exclude,
            IRepositoryProgress progress = null, CancellationToken cancellationToken = default, bool hideInUI = false);

        /// <summary>
        /// Returns all dependencies of a package
        /// AddOn-Objects are returned
        /// </summary>
        /// <param name="exclude">Packages with versions that are already installed</param>
        IAsyncEnumerable<AddOn> ResolveDependencies(IPackageRepository repository, ArtifactId<PackageKey, SemanticVersion> packageId,
            ILocalPackageHandler localPackageHandler, IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>> exclude,
            IRepositoryProgress progress, CancellationToken cancellationToken);

        /// <summary>
        /// Returns all versions of the specified package that are greater than, greater or equal to or equal to the current version of the package, dependant on the chosen updateMode.
        /// </summary>
        /// <param name="packageRepository">The repository to search</param>
        /// <param name="package">The package to update. The target versions should be important for the current major version, so none greater version can be returned.</param>
        /// <param name="updateMode">The mode for the update. Determines which version should be updated to (any greater, only greater or equal)</param>
        /// <param name="browseData">List of ArtifactBrowseDataCollectionsWithSameKeys from a repository. If not null, this list is used for searching, otherwise a new one is fetched.</param>
        /// <returns>All greater or equal version according to the chosen setting</returns>
        Task<List<SemanticVersion>> FindNewestCompatibleUpdates(IPackageRepository packageRepository,
            ArtifactId<PackageKey, SemanticVersion> package, UpdateMode.Mode updateMode,
            List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> browseData = null);

        /// <summary>
        /// Loads the descriptions of all add-ons in the repository; the progress shows the current
        /// stage.
        /// </summary>
        Task<IEnumerable<AddOn>> GetAllAddOns(IPackageRepository repository, IRepositoryProgress progress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Reports both byte progress and the current stage, so one object can follow download,
    /// extraction and copy.
    /// </summary>
    public interface IRepositoryProgress : IProgress<RepositoryProgressInfo>, IProgress<ProgressStage>
    {
        /// <summary>
        /// The stage of the current progress
        /// </summary>
        public ProgressStage Stage { get; }
    }

    /// <summary>
    /// Stages of a repository transfer; None means no transfer is running.
    /// </summary>
    public enum ProgressStage
    {
        None,
        Download,
        Extraction,
        Copy
    }

    /// <summary>
    /// How processing of a progress file goes on: an implicit continue, an explicit continue, or a
    /// cancel.
    /// </summary>
    public enum ProcessProgressFileResult
    {
        None,
        ContinueWaitingForResponse,
        CancelWaitingForResponse
    }
}
