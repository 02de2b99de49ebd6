/*
 * Serves the files below a root folder, through the IFileSystem abstraction, as storage objects.
 * ListAsync turns each file into a StorageItem with a '/'-separated path relative to the root.
 * OpenReadAsync maps a storage path back onto that root. No handle is kept between calls, so
 * Dispose has nothing to release.
 */
using System.IO.Abstractions;

namespace Deployment.Storage.FileSystem;

/// <summary>
/// Objects are the files below a root folder; the ETag is made of length and last write time.
/// </summary>
public sealed class FileSystemStorage : IStorage
{
    private readonly IFileSystem _fileSystem;
    private readonly string _root;

    public FileSystemStorage(IFileSystem fileSystem, string root)
    {
        _fileSystem = fileSystem;
        // The root is made absolute once, so GetRelativePath in ListAsync yields paths relative to
        // it.
        _root = fileSystem.Path.GetFullPath(root);
    }

    public Task<IReadOnlyList<StorageItem>> ListAsync(string prefix, CancellationToken cancellationToken)
    {
        // Only the prefix's folder part is walked, and recursively. For example, "pkg/ab" walks
        // root/pkg and then keeps only paths starting with "pkg/ab". A prefix with no '/' walks
        // the whole root.
        var folder = _fileSystem.Path.Combine(_root, prefix[..(prefix.LastIndexOf('/') + 1)]);
        IReadOnlyList<StorageItem> items = !_fileSystem.Directory.Exists(folder)
            ? []
            : _fileSystem.Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Select(file => _fileSystem.FileInfo.New(file))
                .Select(file => new StorageItem(_fileSystem.Path.GetRelativePath(_root, file.FullName).Replace('\\', '/'),
                    file.Length, $"{file.Length:x}-{file.LastWriteTimeUtc.Ticks:x}"))
                .Where(item => item.Path.StartsWith(prefix, StringComparison.Ordinal))
                .ToList();
        return Task.FromResult(items);
    }

    public Task<Stream?> OpenReadAsync(string path, CancellationToken cancellationToken)
    {
        var file = _fileSystem.Path.Combine(_root, path);
        // A missing file gives null instead of an exception. The caller owns the stream, and other
        // readers may open the file at the same time.
        Stream? stream = _fileSystem.File.Exists(file) ? _fileSystem.FileStream.New(file, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        return Task.FromResult(stream);
    }

    public void Dispose()
    {
    }
}

public static class FileSystemStorageExtensions
{
    /// <summary>
    /// Adds the type "FileSystem": a folder given by "Path" (relative paths from the current directory).
    /// </summary>
    public static StorageBuilder UseFileSystem(this StorageBuilder builder) =>
        builder.Add("FileSystem", section => new FileSystemStorage(builder.Environment.FileSystem, StorageBuilder.Required(section, "Path")));
}
