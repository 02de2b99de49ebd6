namespace Deployment.Search;

/// <summary>
/// Settings of the local search crawlers.
/// </summary>
public class LocalSearchCrawlerOptions
{
    /// <summary>
    /// Time between two crawls of the repositories.
    /// </summary>
    public TimeSpan UpdateInterval { get; set; } = TimeSpan.FromMinutes(30);
}
