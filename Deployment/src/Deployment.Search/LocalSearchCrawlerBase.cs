/*
 * Keeps a local search database in step with the repositories. The constructor hands the public
 * CrawlAsync to the update scheduler, if one is given. WaitForInitializationAsync starts a crawl
 * only when none has begun, then awaits the first-crawl task, which every crawl completes in its
 * finally block. The public CrawlAsync runs one crawl at a time, creates the tables once and opens
 * one proxy for the whole crawl. It passes each repository to the private CrawlAsync, which stores
 * payloads and then removes rows of artifacts the repository no longer lists.
 */
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Deployment.Search;

/// <summary>
/// Fills a local search database from repositories: each crawl stores every artifact of every repository under
/// the repository's name and drops the rows of artifacts that are gone. Crawls run on the update scheduler
/// (every <see cref="LocalSearchCrawlerOptions.UpdateInterval"/>), when a search waits for the first crawl, or
/// through <see cref="CrawlAsync"/>; one at a time.
/// </summary>
public abstract class LocalSearchCrawlerBase<TRepository, TRepositoryCollection, TKey, TVersion, TSearchCriteria, TPayload, TDbContext, TDbContextProvider>
    : ILocalSearchCrawler<TKey, TVersion, TSearchCriteria, TPayload, TDbContext>
    where TRepository : IRepository<TKey, TVersion>
    where TRepositoryCollection : IEnumerable<TRepository>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
    where TPayload : class
    where TDbContext : ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
    where TDbContextProvider : ISearchDbProxyProvider<TDbContext, TKey, TVersion, TSearchCriteria, TPayload>
{
    private readonly TRepositoryCollection _repositories;
    private readonly TDbContextProvider _dbContextProvider;
    private readonly IEnvironment _environment;
    private readonly string _name;
    /// <summary>
    /// Lets one crawl run at a time; _tablesCreated is only read and written while it is held.
    /// </summary>
    private readonly SemaphoreSlim _crawling = new(1, 1);
    /// <summary>
    /// The first-crawl task is completed before the semaphore is released. Running continuations
    /// asynchronously keeps waiters from running inline inside that finally block.
    /// </summary>
    private readonly TaskCompletionSource _firstCrawl = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _tablesCreated;
    /// <summary>
    /// 0 until any crawl has begun, then 1; it is an int so that Interlocked and Volatile can be
    /// used on it.
    /// </summary>
    private int _started;

    protected LocalSearchCrawlerBase(TRepositoryCollection repositories, IOptions<LocalSearchCrawlerOptions> options, TDbContextProvider dbContextProvider,
        IEnvironment environment, IUpdateScheduler? updateScheduler, string name)
    {
        _repositories = repositories ?? throw new ArgumentNullException(nameof(repositories));
        _dbContextProvider = dbContextProvider ?? throw new ArgumentNullException(nameof(dbContextProvider));
        _environment = environment ?? throw new ArgumentNullException(nameof(environment));
        _name = name;
        // With no scheduler, crawls happen only through CrawlAsync or WaitForInitializationAsync.
        updateScheduler?.Schedule(options.Value.UpdateInterval, CrawlAsync);
    }

    protected abstract IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    /// <summary>
    /// What to store for the artifact; null leaves its row as it is (unchanged since <paramref name="etag"/>, or
    /// nothing to index).
    /// </summary>
    protected abstract Task<TPayload> GetPayloadAsync(TRepository repository, TKey key, TVersion version, string? etag, CancellationToken cancellationToken);

    public bool? IsInitialized { get; private set; }

    public Task WaitForInitializationAsync(CancellationToken cancellationToken)
    {
        // A crawl that has already begun will complete the first-crawl task, so none is started
        // here. Two callers that both pass this check start two crawls, and the semaphore runs
        // them in turn.
        if (Volatile.Read(ref _started) == 0)
        {
            // This crawl is not awaited and gets no token, so cancelling the caller's wait does
            // not stop it.
            _ = CrawlAsync(CancellationToken.None);
        }
        return _firstCrawl.Task.WaitAsync(cancellationToken);
    }

    public TDbContext CreateSearchDbProxy() => _dbContextProvider.CreateSearchDbProxy();

    /// <summary>
    /// Crawls all repositories once. A repository that fails is logged and keeps its rows.
    /// </summary>
    public async Task CrawlAsync(CancellationToken cancellationToken = default)
    {
        // Set before the semaphore wait, so a crawl queued behind a running one already counts as
        // started.
        Interlocked.Exchange(ref _started, 1);
        // Cancellation here throws before the try, so nothing is released and IsInitialized is not
        // touched.
        await _crawling.WaitAsync(cancellationToken).ConfigureAwait(false);
        var success = true;
        try
        {
            // The create script runs only for providers that implement
            // ISearchDbProxyCreateScriptExecutor. If it throws, the flag stays false and the next
            // crawl runs it again.
            if (!_tablesCreated)
            {
                (_dbContextProvider as ISearchDbProxyCreateScriptExecutor)?.ExecuteCreateScript();
                _tablesCreated = true;
            }
            // CleanUp on this proxy runs only if the repository loop ends without a cancellation.
            using var dbProxy = _dbContextProvider.CreateSearchDbProxy();
            foreach (var repository in _repositories)
            {
                try
                {
                    await CrawlAsync(dbProxy, repository, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    success = false;
                    _environment.Logger.LogWarning(e, "The {Name} search could not index repository {Repository}.", _name, repository.Name);
                }
            }
            dbProxy.CleanUp();
        }
        catch (Exception e)
        {
            success = false;
            if (e is not OperationCanceledException)
            {
                _environment.Logger.LogError(e, "The {Name} search crawl failed.", _name);
            }
        }
        finally
        {
            // Once any crawl has succeeded, this stays true. Example: fail gives false, then
            // success gives true, then fail keeps true.
            IsInitialized = IsInitialized == true || success;
            // Completes on every outcome, cancellation included; only the first call has an
            // effect.
            _firstCrawl.TrySetResult();
            _crawling.Release();
        }
    }

    private async Task CrawlAsync(TDbContext dbProxy, TRepository repository, CancellationToken cancellationToken)
    {
        var name = repository.Name;
        // Equality follows the artifact handler, so ids from EnumerateVersions match those
        // returned by GetArtifacts.
        var found = new HashSet<ArtifactId<TKey, TVersion>>(new ArtifactIdEqualityComparer<TKey, TVersion>(ArtifactHandler));
        foreach (var key in await repository.EnumerateKeys().ToList().ToTask(cancellationToken).ConfigureAwait(false))
        {
            foreach (var id in await repository.EnumerateVersions(key).ToList().ToTask(cancellationToken).ConfigureAwait(false))
            {
                found.Add(id);
                // The stored ETag, null for a new artifact, lets GetPayloadAsync return null for
                // an unchanged artifact and leave its row as it is.
                var payload = await GetPayloadAsync(repository, id.Key, id.Version, dbProxy.GetETag(name, id), cancellationToken).ConfigureAwait(false);
                if (payload != null)
                {
                    dbProxy.Put(name, id, payload);
                }
            }
        }
        // An artifact whose payload was null is still in found, so its row stays. An exception
        // during enumeration skips this removal, so the repository keeps all its rows.
        foreach (var gone in dbProxy.GetArtifacts(name).Where(id => !found.Contains(id)))
        {
            dbProxy.Remove(name, gone);
        }
    }
}
