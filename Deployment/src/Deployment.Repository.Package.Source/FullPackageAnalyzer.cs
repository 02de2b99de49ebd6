using System.IO.Abstractions;
using System.IO.Compression;
using Deployment.Repository.Internal;

namespace Deployment.Repository.Package.Source;

/// <summary>
/// Splits a complete .package file into its metadata section and its content (layout: see <see cref="PackageHandler"/>).
/// </summary>
public static class FullPackageAnalyzer
{
    /// <summary>
    /// Returns the names of the content entries and a zip of the metadata entries, positioned at its end.
    /// Throws <see cref="InvalidDataException"/> when the stream is not a zip archive.
    /// </summary>
    public static async Task<(IReadOnlyList<string> ContentEntries, TemporaryStream MetadataStream)> AnalyzeAsync(
        Stream packageStream, IFileSystem fileSystem, CancellationToken cancellationToken)
    {
        var metadata = new TemporaryStream(Array.Empty<byte>(), fileSystem, TemporaryStream.MemoryThreshold);
        var content = new List<string>();
        try
        {
            using (var package = new ZipArchive(packageStream, ZipArchiveMode.Read, leaveOpen: true))
            using (var target = new ZipArchive(metadata, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var entry in package.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!PackageHandler.IsMetadataEntry(entry.FullName))
                    {
                        content.Add(entry.FullName);
                        continue;
                    }
                    await using var source = entry.Open();
                    await using var destination = target.CreateEntry(entry.FullName).Open();
                    await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
                }
            }
            return (content, metadata);
        }
        catch
        {
            metadata.Dispose();
            throw;
        }
    }
}
