namespace Deployment.Repository;

/// <summary>
/// Key and version of one artifact. Equality is by reference; use <see cref="ArtifactIdEqualityComparer{TKey,TVersion}"/>
/// for value equality. Newtonsoft binds the constructor by the parameter names key and version.
/// </summary>
public class ArtifactId<TKey, TVersion>
{
    public ArtifactId(TKey key, TVersion version)
    {
        Key = key;
        Version = version;
    }

    public TKey Key { get; }

    public TVersion Version { get; }

    /// <summary>
    /// "{Key} {Version}", unless the key formats the pair itself (setups have one display form).
    /// </summary>
    public override string ToString() =>
        Key is IArtifactIdFormat<TVersion> format ? format.Format(Version) : $"{Key} {Version}";
}

/// <summary>
/// Implemented by keys whose id prints as one text with the version.
/// </summary>
internal interface IArtifactIdFormat<in TVersion>
{
    string Format(TVersion version);
}
