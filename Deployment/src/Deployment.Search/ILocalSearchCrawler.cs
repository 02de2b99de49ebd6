namespace Deployment.Search;

/// <summary>
/// The crawler as the local search services see it: its database and the state of its first crawl.
/// </summary>
public interface ILocalSearchCrawler<TKey, TVersion, TSearchCriteria, TPayload, TDbContext>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
    where TDbContext : ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
{
    /// <summary>
    /// Null until the first crawl has ended, then whether it succeeded.
    /// </summary>
    bool? IsInitialized { get; }

    /// <summary>
    /// Completes when the first crawl has ended (starting it if it has not started).
    /// </summary>
    Task WaitForInitializationAsync(CancellationToken cancellationToken);

    TDbContext CreateSearchDbProxy();
}
