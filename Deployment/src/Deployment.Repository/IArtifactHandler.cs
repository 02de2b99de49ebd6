namespace Deployment.Repository;

/// <summary>
/// Ordering and identity of one artifact kind: two keys (versions) are the same when the comparer returns 0.
/// </summary>
public interface IArtifactHandler<TKey, TVersion>
{
    IComparer<TKey> KeyComparer { get; }

    IComparer<TVersion> VersionComparer { get; }
}
