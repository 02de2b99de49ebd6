using Deployment.Repository;

namespace Deployment.Search;

/// <summary>
/// One unit of work on a search database: the crawler writes artifacts through it, the search services read.
/// </summary>
public interface ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload> : IDisposable
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
{
    /// <summary>
    /// Stores or replaces the artifact of the repository.
    /// </summary>
    void Put(string repositoryName, ArtifactId<TKey, TVersion> artifact, TPayload payload);

    /// <summary>
    /// The ETag the artifact was stored with; null when it is not stored.
    /// </summary>
    string? GetETag(string repositoryName, ArtifactId<TKey, TVersion> artifact);

    /// <summary>
    /// The artifacts stored for the repository.
    /// </summary>
    IList<ArtifactId<TKey, TVersion>> GetArtifacts(string repositoryName);

    void Remove(string repositoryName, ArtifactId<TKey, TVersion> artifact);

    /// <summary>
    /// The artifacts matching the criteria, in one repository or (null) in all.
    /// </summary>
    IList<ArtifactId<TKey, TVersion>> Search(string? repositoryName, TSearchCriteria searchCriteria);

    /// <summary>
    /// Called after a crawl.
    /// </summary>
    void CleanUp();
}

public interface ISearchDbProxyProvider<TDbContext, TKey, TVersion, TSearchCriteria, TPayload>
    where TDbContext : ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
{
    TDbContext CreateSearchDbProxy();
}

/// <summary>
/// Creates the search database's tables; implemented by providers whose database needs it.
/// </summary>
public interface ISearchDbProxyCreateScriptExecutor
{
    void ExecuteCreateScript();
}
