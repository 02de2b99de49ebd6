/*
 * Narrows the repository provider to setup artifacts, which use SetupKey and SetupVersion. It adds
 * a setup download, browse data per channel and an existence check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.Extensions.Hosting;

namespace ELREVIA.Installer.Services
{
    public interface ISetupRepositoryProvider : IRepositoryProvider<ISetupRepository, SetupKey, SetupVersion, SetupSearchCriteria>, IHostedService
    {
        /// <summary>
        /// Returns the fetched setup as a string. Progress, the cancellation token and targetDir
        /// are optional.
        /// </summary>
        Task<string> GetSetup(ISetupRepository repository, ArtifactId<SetupKey, SetupVersion> setup, IRepositoryProgress progress = null, CancellationToken cancellationToken = default, string targetDir = null);

        Task<List<ArtifactBrowseDataCollectionWithSameKey<SetupKey, SetupVersion, ArtifactBrowseData<SetupKey, SetupVersion>>>> GetBrowseDataAsync(string channel, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Checks asynchronously whether one setup id exists in the given repository.
        /// </summary>
        Task<bool> SetupExists(ISetupRepository repository, ArtifactId<SetupKey, SetupVersion> setup);
    }
}
