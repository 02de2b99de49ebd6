namespace Deployment.Search.Internal;

/// <summary>
/// Filters the root entities by one field of the criteria.
/// </summary>
public interface ISearchEvaluator<TSearchCriteria, TRootEntity>
{
    /// <summary>
    /// Whether the field this evaluator handles is set.
    /// </summary>
    bool IsRelevant(TSearchCriteria searchCriteria);

    IEnumerable<TRootEntity> Search(TSearchCriteria searchCriteria);
}

/// <summary>
/// A row of a search database: one artifact in one repository.
/// </summary>
public interface IRootEntity
{
    int Id { get; }

    string RepositoryName { get; }

    /// <summary>
    /// The ETag of the download the row was made from.
    /// </summary>
    string ETag { get; }
}

/// <summary>
/// Criteria that count their set fields; criteria with none set match nothing.
/// </summary>
public interface IQueryableSearchCriteria
{
    int Entries { get; }
}
