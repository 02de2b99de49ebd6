using System.IO.Abstractions;
using Deployment.Repository.Internal;

namespace Deployment.Repository;

/// <summary>
/// Downloaded bytes owned by the download and released by <see cref="Dispose"/>. The ETag lets a repository
/// answer a later request with the same instance when nothing changed.
/// </summary>
public abstract class RepositoryDownload : IDisposable
{
    private readonly Stream _stream;

    protected RepositoryDownload(Stream stream, string? etag)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        ETag = etag;
    }

    public string? ETag { get; }

    /// <summary>
    /// Runs <paramref name="reader"/> on the bytes, from their start when the stream can seek. Reads are
    /// serialised, so one download can be read by several callers.
    /// </summary>
    public T Read<T>(Func<Stream, T> reader)
    {
        lock (_stream)
        {
            if (_stream.CanSeek)
            {
                _stream.Position = 0;
            }
            return reader(_stream);
        }
    }

    public void Dispose()
    {
        _stream.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// The metadata section of one artifact (for packages: a zip of the manifest and its documents).
/// </summary>
public sealed class RepositoryMetadataDownload : RepositoryDownload
{
    private RepositoryMetadataDownload(Stream stream, string? etag) : base(stream, etag)
    {
    }

    /// <summary>
    /// Takes ownership of <paramref name="stream"/>: a <see cref="TemporaryStream"/> is kept, any other
    /// stream is copied into one (reporting progress) and disposed.
    /// </summary>
    public static async Task<RepositoryMetadataDownload> CreateFromStreamAsync(Stream stream, string? etag,
        IFileSystem fileSystem, AsyncContext context)
    {
        if (stream is not TemporaryStream temporaryStream)
        {
            temporaryStream = await context.CopyToTemporaryStreamAsync(stream, fileSystem).ConfigureAwait(false);
        }
        return new RepositoryMetadataDownload(temporaryStream, etag);
    }
}

/// <summary>
/// The artifact file itself (setup installer or .package).
/// </summary>
public sealed class RepositoryContentDownload : RepositoryDownload
{
    public RepositoryContentDownload(Stream stream, string? etag) : base(stream, etag)
    {
    }
}

/// <summary>
/// A snapshot of a repository's whole catalogue.
/// </summary>
public sealed class RepositoryBrowseDataDownload : RepositoryDownload
{
    public RepositoryBrowseDataDownload(Stream stream, string? etag) : base(stream, etag)
    {
    }
}
