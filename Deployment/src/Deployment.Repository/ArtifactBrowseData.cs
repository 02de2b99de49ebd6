namespace Deployment.Repository;

/// <summary>
/// One catalogue entry of a repository's browse data.
/// </summary>
public class ArtifactBrowseData<TKey, TVersion>
{
    public ArtifactBrowseData(TKey key, TVersion version)
    {
        Key = key;
        Version = version;
    }

    public TKey Key { get; set; }

    public TVersion Version { get; set; }
}

/// <summary>
/// The browse data entries of one key.
/// </summary>
public class ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TBrowseData>
    where TBrowseData : ArtifactBrowseData<TKey, TVersion>
{
    public TKey Key { get; set; }

    public List<TBrowseData> Collection { get; set; } = new();

    /// <summary>
    /// Groups the entries by key, keys and versions in the handler's ascending order.
    /// </summary>
    internal static List<ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TBrowseData>> Group(
        IEnumerable<TBrowseData> entries, IArtifactHandler<TKey, TVersion> handler) =>
        entries
            .GroupBy(entry => entry.Key, new KeyEqualityComparer<TKey, TVersion>(handler))
            .OrderBy(group => group.Key, handler.KeyComparer)
            .Select(group => new ArtifactBrowseDataCollectionWithSameKey<TKey, TVersion, TBrowseData>
            {
                Key = group.Key,
                Collection = group.OrderBy(entry => entry.Version, handler.VersionComparer).ToList(),
            })
            .ToList();
}
