using Deployment.Common;

namespace Deployment.Repository;

/// <summary>
/// A named repository (one channel) of versioned artifacts held in storages. Lookups of an artifact that is
/// not there throw <see cref="RepositoryNoSuchArtifactException"/>.
/// </summary>
public interface IRepository<TKey, TVersion> : IAsyncDisposable
{
    string Name { get; }

    IEnvironment Environment { get; }

    IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    /// <summary>
    /// Every key once, in the handler's order; completes after the last.
    /// </summary>
    IObservable<TKey> EnumerateKeys();

    /// <summary>
    /// The ids of all versions of the key, in ascending order; empty for an unknown key.
    /// </summary>
    IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key);

    /// <summary>
    /// The artifact's metadata; null when <paramref name="etag"/> is the ETag it still has.
    /// </summary>
    Task<RepositoryMetadataDownload?> GetMetadataAsync(TKey key, TVersion version, string? etag = null,
        IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);

    /// <summary>
    /// The artifact file; null when <paramref name="etag"/> is the ETag it still has.
    /// </summary>
    Task<RepositoryContentDownload?> GetContentAsync(TKey key, TVersion version, string? etag = null,
        IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false);

    /// <summary>
    /// The catalogue of all artifacts. Given the ETag of the download it returned last, the repository returns
    /// that same instance while nothing changed.
    /// </summary>
    Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null,
        CancellationToken cancellationToken = default, bool allowRedirection = false);
}
