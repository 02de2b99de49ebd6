namespace Deployment.Repository;

/// <summary>
/// One catalogue entry of a repository's browse data.
/// </summary>
public class ArtifactBrowseData<TKey, TVersion>
{
    public ArtifactBrowseData()
    {
    }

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
}
