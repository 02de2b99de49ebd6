using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;

namespace Deployment.Repository;

/// <summary>
/// A repository over one storage. Subclasses map storage paths to artifact ids and make metadata and browse
/// entries; downloads carry the storage ETag of the artifact file (browse data: a hash over all of them).
/// </summary>
public abstract class StorageRepository<TKey, TVersion> : IRepository<TKey, TVersion>
{
    private readonly IStorage _storage;
    private readonly object _browseDataLock = new();
    private RepositoryBrowseDataDownload? _browseData;

    protected StorageRepository(string name, IEnvironment environment, IStorage storage)
    {
        Name = name;
        Environment = environment;
        _storage = storage;
    }

    public string Name { get; }

    public IEnvironment Environment { get; }

    public abstract IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    /// <summary>
    /// The folder all artifacts lie below, ending in '/'.
    /// </summary>
    protected abstract string Root { get; }

    /// <summary>
    /// Root element name of the browse data.
    /// </summary>
    protected abstract string BrowseDataRoot { get; }

    /// <summary>
    /// The folder of one key's versions, ending in '/'.
    /// </summary>
    protected abstract string KeyFolder(TKey key);

    /// <summary>
    /// Whether a stored key answers for the requested one: by default, the same key.
    /// </summary>
    protected virtual bool Matches(TKey requested, TKey stored) => new KeyEqualityComparer<TKey, TVersion>(ArtifactHandler).Equals(stored, requested);

    /// <summary>
    /// The id of the artifact a stored file holds; null for any other file.
    /// </summary>
    protected abstract ArtifactId<TKey, TVersion>? ParsePath(string path);

    /// <summary>
    /// The metadata section of the artifact, read from the start.
    /// </summary>
    protected abstract Task<Stream> CreateMetadataAsync(ArtifactId<TKey, TVersion> id, StorageItem item, AsyncContext context);

    /// <summary>
    /// The artifact's element in the browse data; null leaves it out.
    /// </summary>
    protected abstract Task<XElement?> CreateBrowseEntryAsync(ArtifactId<TKey, TVersion> id, StorageItem item, CancellationToken cancellationToken);

    public IObservable<TKey> EnumerateKeys() => Observable.Create<TKey>(async (observer, cancellationToken) =>
    {
        var keys = new KeyEqualityComparer<TKey, TVersion>(ArtifactHandler);
        foreach (var key in (await ListAsync(Root, cancellationToken).ConfigureAwait(false)).Select(a => a.Id.Key).Distinct(keys))
        {
            observer.OnNext(key);
        }
    });

    public IObservable<ArtifactId<TKey, TVersion>> EnumerateVersions(TKey key) => Observable.Create<ArtifactId<TKey, TVersion>>(async (observer, cancellationToken) =>
    {
        foreach (var (id, _) in await ListVersionsAsync(key, cancellationToken).ConfigureAwait(false))
        {
            observer.OnNext(id);
        }
    });

    public async Task<RepositoryMetadataDownload?> GetMetadataAsync(TKey key, TVersion version, string? etag = null,
        IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
    {
        var (id, item) = await FindAsync(key, version, cancellationToken).ConfigureAwait(false);
        if (etag != null && etag == item.ETag)
        {
            return null;
        }
        var context = new AsyncContext(progress, cancellationToken);
        var metadata = await CreateMetadataAsync(id, item, context).ConfigureAwait(false);
        return await RepositoryMetadataDownload.CreateFromStreamAsync(metadata, item.ETag, Environment.FileSystem, context).ConfigureAwait(false);
    }

    public async Task<RepositoryContentDownload?> GetContentAsync(TKey key, TVersion version, string? etag = null,
        IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
    {
        var (_, item) = await FindAsync(key, version, cancellationToken).ConfigureAwait(false);
        if (etag != null && etag == item.ETag)
        {
            return null;
        }
        return new RepositoryContentDownload(await OpenAsync(item, new AsyncContext(progress, cancellationToken)).ConfigureAwait(false), item.ETag);
    }

    /// <summary>
    /// Progress counts the artifacts read (items).
    /// </summary>
    public async Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null,
        CancellationToken cancellationToken = default, bool allowRedirection = false)
    {
        var artifacts = await ListAsync(Root, cancellationToken).ConfigureAwait(false);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", artifacts.Select(a => $"{a.Item.Path}\t{a.Item.ETag}"))));
        var currentETag = Convert.ToHexString(hash, 0, 16);
        lock (_browseDataLock)
        {
            if (etag == currentETag && _browseData?.ETag == currentETag)
            {
                return _browseData;
            }
        }

        var root = new XElement(BrowseDataRoot);
        for (var i = 0; i < artifacts.Count; i++)
        {
            root.Add(await CreateBrowseEntryAsync(artifacts[i].Id, artifacts[i].Item, cancellationToken).ConfigureAwait(false));
            progress?.Report(new RepositoryProgressInfo(i + 1, artifacts.Count, RepositoryProgressUnit.Items));
        }
        var download = new RepositoryBrowseDataDownload(new MemoryStream(Encoding.UTF8.GetBytes(root.ToString())), currentETag);
        lock (_browseDataLock)
        {
            _browseData = download;
        }
        return download;
    }

    public ValueTask DisposeAsync()
    {
        _storage.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Opens a stored file as a seekable stream; other streams (S3) are copied into a temporary stream, reporting
    /// progress in bytes of the stored length.
    /// </summary>
    protected async Task<Stream> OpenAsync(StorageItem item, AsyncContext context)
    {
        var stream = await _storage.OpenReadAsync(item.Path, context.CancellationToken).ConfigureAwait(false)
            ?? throw new RepositoryNoSuchArtifactException($"{item.Path} is no longer in repository '{Name}'.");
        if (stream.CanSeek)
        {
            context.Progress?.Report(new RepositoryProgressInfo(stream.Length, stream.Length, RepositoryProgressUnit.Bytes));
            return stream;
        }
        return await context.CopyToTemporaryStreamAsync(stream, Environment.FileSystem, item.Length).ConfigureAwait(false);
    }

    private Task<List<(ArtifactId<TKey, TVersion> Id, StorageItem Item)>> ListVersionsAsync(TKey key, CancellationToken cancellationToken)
    {
        return ListAsync(KeyFolder(key), cancellationToken, id => Matches(key, id.Key));
    }

    /// <summary>
    /// The artifacts below the prefix, ordered by key, then version.
    /// </summary>
    private async Task<List<(ArtifactId<TKey, TVersion> Id, StorageItem Item)>> ListAsync(string prefix, CancellationToken cancellationToken,
        Func<ArtifactId<TKey, TVersion>, bool>? filter = null)
    {
        var items = await _storage.ListAsync(prefix, cancellationToken).ConfigureAwait(false);
        return items
            .Select(item => (Id: ParsePath(item.Path)!, Item: item))
            .Where(artifact => artifact.Id != null && (filter == null || filter(artifact.Id)))
            .OrderBy(artifact => artifact.Id.Key, ArtifactHandler.KeyComparer)
            .ThenBy(artifact => artifact.Id.Version, ArtifactHandler.VersionComparer)
            .ToList();
    }

    private async Task<(ArtifactId<TKey, TVersion> Id, StorageItem Item)> FindAsync(TKey key, TVersion version, CancellationToken cancellationToken)
    {
        var versions = new VersionEqualityComparer<TKey, TVersion>(ArtifactHandler);
        var match = (await ListVersionsAsync(key, cancellationToken).ConfigureAwait(false)).FirstOrDefault(a => versions.Equals(a.Id.Version, version));
        return match.Id != null ? match : throw new RepositoryNoSuchArtifactException($"Repository '{Name}' holds no {new ArtifactId<TKey, TVersion>(key, version)}.");
    }
}
