using System.IO.Abstractions;

namespace Deployment.Repository.Internal;

/// <summary>
/// Progress and cancellation of one framework I/O operation.
/// </summary>
public sealed class AsyncContext
{
    public AsyncContext(IProgress<RepositoryProgressInfo>? progress, CancellationToken cancellationToken)
    {
        Progress = progress;
        CancellationToken = cancellationToken;
    }

    public IProgress<RepositoryProgressInfo>? Progress { get; }

    public CancellationToken CancellationToken { get; }

    /// <summary>
    /// Copies <paramref name="source"/> to its end, reporting the bytes copied of the source length, or of
    /// <paramref name="length"/> for a stream that cannot seek.
    /// </summary>
    public async Task CopyAsync(Stream source, Stream destination, long? length = null)
    {
        long? total = source.CanSeek ? source.Length - source.Position : length;
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, CancellationToken).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buffer.AsMemory(0, read), CancellationToken).ConfigureAwait(false);
            received += read;
            Progress?.Report(new RepositoryProgressInfo(received, total, RepositoryProgressUnit.Bytes));
        }
    }

    /// <summary>
    /// Copies <paramref name="source"/> into a new temporary stream positioned at 0 and disposes the source.
    /// </summary>
    internal async Task<TemporaryStream> CopyToTemporaryStreamAsync(Stream source, IFileSystem fileSystem, long? length = null)
    {
        var buffer = new TemporaryStream([], fileSystem, TemporaryStream.MemoryThreshold);
        try
        {
            using (source)
            {
                await CopyAsync(source, buffer, length).ConfigureAwait(false);
            }
        }
        catch
        {
            buffer.Dispose();
            throw;
        }
        buffer.Position = 0;
        return buffer;
    }
}
