/*
 * Answers searches from the crawler's database. Each search first gets the first-crawl task, which
 * starts a crawl if none has begun, and awaits it only when WaitForInitialization is set. It then
 * opens one proxy for the search and queries it once for each criterion.
 */
using System.Reactive.Linq;
using Deployment.Repository;

namespace Deployment.Search;

/// <summary>
/// Answers searches of one repository from the crawler's database. Each criterion's matches come newest first;
/// an artifact matching several criteria is given once.
/// </summary>
public abstract class LocalSearchServiceBase<TKey, TVersion, TSearchCriteria, TPayload, TDbContext> : ISearchService<TKey, TVersion, TSearchCriteria>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
    where TDbContext : ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
{
    private readonly string _repositoryName;
    private readonly ILocalSearchCrawler<TKey, TVersion, TSearchCriteria, TPayload, TDbContext> _crawler;

    protected LocalSearchServiceBase(string repositoryName, ILocalSearchCrawler<TKey, TVersion, TSearchCriteria, TPayload, TDbContext> crawler)
    {
        _repositoryName = repositoryName ?? throw new ArgumentNullException(nameof(repositoryName));
        _crawler = crawler ?? throw new ArgumentNullException(nameof(crawler));
    }

    protected abstract IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    public bool WaitForInitialization { get; set; }

    public bool? IsSearchDatabaseInitialized => _crawler.IsInitialized;

    /// <summary>
    /// FromAsync runs the query anew for each subscription. The list is built before the proxy is
    /// disposed, and it is then emitted one id at a time.
    /// </summary>
    public IObservable<ArtifactId<TKey, TVersion>> Search(params TSearchCriteria[] searchCriteria) =>
        Observable.FromAsync(async cancellationToken =>
        {
            // The first search starts the first crawl if nothing else has.
            var initialization = _crawler.WaitForInitializationAsync(cancellationToken);
            // When this is false, the search reads whatever the database holds, which may be
            // nothing yet.
            if (WaitForInitialization)
            {
                await initialization.ConfigureAwait(false);
            }
            using var dbProxy = _crawler.CreateSearchDbProxy();
            // Order is newest first within each criterion only, and Distinct keeps the first
            // occurrence. Example: criterion A matches 1 and 3 and criterion B matches 2 and 3;
            // the result is 3, 1, 2.
            return searchCriteria
                .SelectMany(criteria => dbProxy.Search(_repositoryName, criteria).OrderByDescending(id => id.Version, ArtifactHandler.VersionComparer))
                .Distinct(new ArtifactIdEqualityComparer<TKey, TVersion>(ArtifactHandler))
                .ToList();
        }).SelectMany(ids => ids);
}
