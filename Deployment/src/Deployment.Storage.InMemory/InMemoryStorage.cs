using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Deployment.Storage.InMemory;

/// <summary>
/// Objects held in a dictionary by path; the ETag is a hash of the content.
/// </summary>
public sealed class InMemoryStorage : IStorage
{
    private readonly ConcurrentDictionary<string, byte[]> _objects = new();

    public void Put(string path, byte[] content) => _objects[path] = content;

    public Task<IReadOnlyList<StorageItem>> ListAsync(string prefix, CancellationToken cancellationToken)
    {
        IReadOnlyList<StorageItem> items = _objects
            .Where(entry => entry.Key.StartsWith(prefix, StringComparison.Ordinal))
            .Select(entry => new StorageItem(entry.Key, entry.Value.Length, Convert.ToHexString(SHA256.HashData(entry.Value), 0, 16)))
            .ToList();
        return Task.FromResult(items);
    }

    public Task<Stream?> OpenReadAsync(string path, CancellationToken cancellationToken) =>
        Task.FromResult<Stream?>(_objects.TryGetValue(path, out var content) ? new MemoryStream(content, false) : null);

    public void Dispose()
    {
    }
}

public static class InMemoryStorageExtensions
{
    /// <summary>
    /// Adds the type "InMemory": a storage that starts empty.
    /// </summary>
    public static StorageBuilder UseInMemory(this StorageBuilder builder) => builder.Add("InMemory", _ => new InMemoryStorage());
}
