/*
 * Keeps a search index in which each row stands for one artifact in one repository and records the
 * ETag of the download the row was made from. The proxy methods pass their work on to the abstract
 * members: Put goes to PutRootEntity, GetETag and Remove go to FindRootEntity, and GetArtifacts
 * and Search go to RootEntities and CreateArtifactId. Search narrows the rows first by repository
 * and then by each relevant evaluator in turn, so the rows that remain are the ones every
 * evaluator returned.
 */
using Deployment.Repository;
using Microsoft.EntityFrameworkCore;

namespace Deployment.Search.Internal;

/// <summary>
/// A search database on EF Core (SQLite) with one root entity per artifact and repository. A search applies
/// every relevant evaluator and keeps the rows all of them return.
/// </summary>
public abstract class SearchDbContextBase<TKey, TVersion, TSearchCriteria, TPayload, TRootEntity> : DbContext,
    ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
    where TRootEntity : class, IRootEntity
{
    protected SearchDbContextBase(DbContextOptions options) : base(options)
    {
    }

    protected abstract IQueryable<TRootEntity> RootEntities { get; }

    protected abstract ArtifactId<TKey, TVersion> CreateArtifactId(TRootEntity rootEntity);

    protected abstract IEnumerable<ISearchEvaluator<TSearchCriteria, TRootEntity>> GetSearchEvaluators();

    /// <summary>
    /// The row of the artifact in the repository, or null.
    /// </summary>
    protected abstract TRootEntity FindRootEntity(string repositoryName, ArtifactId<TKey, TVersion> artifact);

    protected abstract void PutRootEntity(string repositoryName, ArtifactId<TKey, TVersion> artifact, TPayload payload);

    protected abstract void CleanUp();

    void ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>.Put(string repositoryName, ArtifactId<TKey, TVersion> artifact, TPayload payload) =>
        PutRootEntity(repositoryName, artifact, payload);

    /// <summary>
    /// Gives null when no row exists, so a missing artifact reads the same as one with no known
    /// ETag.
    /// </summary>
    string? ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>.GetETag(string repositoryName, ArtifactId<TKey, TVersion> artifact) =>
        FindRootEntity(repositoryName, artifact)?.ETag;

    /// <summary>
    /// AsEnumerable makes CreateArtifactId run in memory on the fetched rows instead of being
    /// translated into the query.
    /// </summary>
    IList<ArtifactId<TKey, TVersion>> ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>.GetArtifacts(string repositoryName) =>
        RootEntities.Where(entity => entity.RepositoryName == repositoryName).AsEnumerable().Select(CreateArtifactId).ToList();

    void ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>.Remove(string repositoryName, ArtifactId<TKey, TVersion> artifact)
    {
        if (FindRootEntity(repositoryName, artifact) is { } entity)
        {
            Remove(entity);
            // Saves only when a row was found, so removing an artifact that has no row writes
            // nothing.
            SaveChanges();
        }
    }

    IList<ArtifactId<TKey, TVersion>> ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>.Search(string? repositoryName, TSearchCriteria searchCriteria)
    {
        // Without this early return, criteria with no fields set would make no evaluator relevant,
        // and every row would match.
        if (searchCriteria is IQueryableSearchCriteria { Entries: 0 })
        {
            return [];
        }
        var query = RootEntities;
        if (repositoryName != null)
        {
            query = query.Where(entity => entity.RepositoryName == repositoryName);
        }
        foreach (var evaluator in GetSearchEvaluators().Where(evaluator => evaluator.IsRelevant(searchCriteria)))
        {
            // Each evaluator's ids become a list, which the next Where uses as a membership test.
            var ids = evaluator.Search(searchCriteria).Select(entity => entity.Id).ToList();
            // Each pass intersects with the earlier ones. For example, with ids {1,2,3} and then
            // {2,3,4}, only rows 2 and 3 remain.
            query = query.Where(entity => ids.Contains(entity.Id));
        }
        return query.AsEnumerable().Select(CreateArtifactId).ToList();
    }

    void ISearchDbProxy<TKey, TVersion, TSearchCriteria, TPayload>.CleanUp() => CleanUp();
}
