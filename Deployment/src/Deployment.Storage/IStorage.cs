namespace Deployment.Storage;

/// <summary>
/// A blob store that backs a repository. Paths are '/'-separated and relative to the storage's root.
/// </summary>
public interface IStorage : IDisposable
{
    /// <summary>
    /// Every stored object whose path starts with <paramref name="prefix"/> ("" for all).
    /// </summary>
    Task<IReadOnlyList<StorageItem>> ListAsync(string prefix, CancellationToken cancellationToken);

    /// <summary>
    /// Opens an object for reading; null when there is none at <paramref name="path"/>.
    /// </summary>
    Task<Stream?> OpenReadAsync(string path, CancellationToken cancellationToken);
}

/// <summary>
/// One stored object; its ETag changes whenever its content does.
/// </summary>
public sealed record StorageItem(string Path, long Length, string ETag);
