using System.IO.Abstractions;
using System.IO.Compression;
using Deployment.Repository.Internal;

namespace Deployment.Storage.ZipArchive;

/// <summary>
/// Objects are the file entries of a zip file, which is opened for each call; the ETag is made of CRC and length.
/// </summary>
public sealed class ZipArchiveStorage : IStorage
{
    private readonly IFileSystem _fileSystem;
    private readonly string _path;

    public ZipArchiveStorage(IFileSystem fileSystem, string path)
    {
        _fileSystem = fileSystem;
        _path = fileSystem.Path.GetFullPath(path);
    }

    public Task<IReadOnlyList<StorageItem>> ListAsync(string prefix, CancellationToken cancellationToken)
    {
        using var zip = Open();
        IReadOnlyList<StorageItem> items = zip.Entries
            .Where(entry => !entry.FullName.EndsWith('/'))
            .Select(entry => new StorageItem(entry.FullName.Replace('\\', '/'), entry.Length, $"{entry.Crc32:x8}-{entry.Length:x}"))
            .Where(item => item.Path.StartsWith(prefix, StringComparison.Ordinal))
            .ToList();
        return Task.FromResult(items);
    }

    /// <summary>
    /// Extracts the entry into a temporary stream, so the archive is closed again.
    /// </summary>
    public async Task<Stream?> OpenReadAsync(string path, CancellationToken cancellationToken)
    {
        using var zip = Open();
        var entry = zip.Entries.FirstOrDefault(e => e.FullName.Replace('\\', '/') == path);
        return entry == null
            ? null
            : await new AsyncContext(null, cancellationToken).CopyToTemporaryStreamAsync(entry.Open(), _fileSystem).ConfigureAwait(false);
    }

    private System.IO.Compression.ZipArchive Open() =>
        new(_fileSystem.File.OpenRead(_path), ZipArchiveMode.Read, leaveOpen: false);

    public void Dispose()
    {
    }
}

public static class ZipArchiveStorageExtensions
{
    /// <summary>
    /// Adds the type "ZipArchive": a zip file given by "Path", its entries laid out like a folder.
    /// </summary>
    public static StorageBuilder UseZipArchive(this StorageBuilder builder) =>
        builder.Add("ZipArchive", section => new ZipArchiveStorage(builder.Environment.FileSystem, StorageBuilder.Required(section, "Path")));
}
