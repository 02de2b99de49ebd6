using Deployment.Repository;

namespace Deployment.Search;

/// <summary>
/// Finds artifacts of one repository (channel) by criteria.
/// </summary>
public interface ISearchService<TKey, TVersion, TSearchCriteria>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
{
    /// <summary>
    /// The artifacts matching any of the criteria, each once.
    /// </summary>
    IObservable<ArtifactId<TKey, TVersion>> Search(params TSearchCriteria[] searchCriteria);

    /// <summary>
    /// When set, a search waits until the search database has been filled once.
    /// </summary>
    bool WaitForInitialization { get; set; }

    /// <summary>
    /// Null while the database is being filled the first time, then whether that succeeded.
    /// </summary>
    bool? IsSearchDatabaseInitialized { get; }
}
