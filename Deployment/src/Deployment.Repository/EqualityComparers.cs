namespace Deployment.Repository;

/// <summary>
/// Keys are equal when the handler's key comparer returns 0. Hash codes come from the key type, whose
/// equality agrees with its handler's ordering.
/// </summary>
public class KeyEqualityComparer<TKey, TVersion> : IEqualityComparer<TKey>
{
    private readonly IArtifactHandler<TKey, TVersion> _handler;

    public KeyEqualityComparer(IArtifactHandler<TKey, TVersion> handler) => _handler = handler;

    public bool Equals(TKey? x, TKey? y) => _handler.KeyComparer.Compare(x, y) == 0;

    public int GetHashCode(TKey obj) => obj is null ? 0 : EqualityComparer<TKey>.Default.GetHashCode(obj);
}

/// <summary>
/// Versions are equal when the handler's version comparer returns 0.
/// </summary>
public class VersionEqualityComparer<TKey, TVersion> : IEqualityComparer<TVersion>
{
    private readonly IArtifactHandler<TKey, TVersion> _handler;

    public VersionEqualityComparer(IArtifactHandler<TKey, TVersion> handler) => _handler = handler;

    public bool Equals(TVersion? x, TVersion? y) => _handler.VersionComparer.Compare(x, y) == 0;

    public int GetHashCode(TVersion obj) => obj is null ? 0 : EqualityComparer<TVersion>.Default.GetHashCode(obj);
}

/// <summary>
/// Ids are equal when both keys and both versions are equal; two null ids are equal.
/// </summary>
public class ArtifactIdEqualityComparer<TKey, TVersion> : IEqualityComparer<ArtifactId<TKey, TVersion>>
{
    private readonly KeyEqualityComparer<TKey, TVersion> _keys;
    private readonly VersionEqualityComparer<TKey, TVersion> _versions;

    public ArtifactIdEqualityComparer(IArtifactHandler<TKey, TVersion> handler)
    {
        _keys = new KeyEqualityComparer<TKey, TVersion>(handler);
        _versions = new VersionEqualityComparer<TKey, TVersion>(handler);
    }

    public bool Equals(ArtifactId<TKey, TVersion>? x, ArtifactId<TKey, TVersion>? y)
    {
        if (ReferenceEquals(x, y)) return true;
        if (x is null || y is null) return false;
        return _keys.Equals(x.Key, y.Key) && _versions.Equals(x.Version, y.Version);
    }

    public int GetHashCode(ArtifactId<TKey, TVersion> obj) =>
        HashCode.Combine(_keys.GetHashCode(obj.Key), _versions.GetHashCode(obj.Version));
}
