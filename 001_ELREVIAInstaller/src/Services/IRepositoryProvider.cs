/*
 * Generic hosted service that holds one repository per channel. Callers can list the channels, get
 * a repository through the indexer, search a channel and force an immediate check. They can also
 * subscribe to updates for given artifacts. Search and ObserveUpdates return observables, so
 * ArtifactIds are pushed to subscribers.
 */
using System;
using System.Collections.Generic;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Versioning;
using Deployment.Search;
using Microsoft.Extensions.Hosting;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The constraints tie the repository and the search criteria to the same key and version
    /// types.
    /// </summary>
    public interface IRepositoryProvider<TRepository, TKey, TVersion, TSearchCriteria> : IHostedService
        where TRepository : class, IRepository<TKey, TVersion>
        where TSearchCriteria : ISearchCriteria<TKey, TVersion>
    {
        IEnumerable<string> GetChannels();

        TRepository this[string channel] { get; }

        IObservable<ArtifactId<TKey, TVersion>> Search(string channel, params TSearchCriteria[] searchCriteria);

        IObservable<ArtifactId<TKey, TVersion>> ObserveUpdates(TRepository repository, params ArtifactId<TKey, TVersion>[] artifacts);

        void ForceCheckNow(TRepository repository);

        bool RemoveChannel(string channel);
    }
}
