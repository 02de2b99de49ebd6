/*
 * Keeps an in-memory index of package files found on disk and answers lookups by path or by
 * package id from that index. Each index entry maps a scanned path to its parsed manifest and
 * manifest XML. Scans end in GetLocalPackageManifestAsync, which reads metadata through
 * GetMetadataDownloadFromFile and the injected package handler, and directory scans walk the
 * package files one after another. A path is claimed with a (null, null) entry before parsing, so
 * directory markers, unfinished scans and rejected files share one dictionary, and the id-based
 * lookups skip entries without a manifest. The remaining metadata accessors forward to the
 * injected handler.
 */
using ELREVIA.Installer.Models.Repository;
using Deployment.Common;

namespace ELREVIA.Installer.Services;

using System.Collections.Concurrent;
using System.Xml.Linq;

using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Deployment.Repository.Package.Source;
using Deployment.Repository.Internal;

using Install;
using Models;

public sealed class LocalPackageHandler : ILocalPackageHandler
{
    #region Private Fields

    private readonly IEnvironment _environment;
    private readonly IPackageHandler _packageHandler;
    /// <summary>
    /// Package keys are file paths and folder keys are full directory paths. A directory key keeps
    /// (null, null) and only marks the folder as scanned. A file key holds (null, null) until its
    /// manifest verifies, and keeps it if parsing fails.
    /// </summary>
    private readonly ConcurrentDictionary<string, (PackageManifest, XDocument)> _localManifests = new ConcurrentDictionary<string, (PackageManifest, XDocument)>();

    #endregion

    #region Constructor

    public LocalPackageHandler(
        IEnvironment environment,
        IPackageHandler packageHandler)
    {
        _environment = environment;
        _packageHandler = packageHandler;
    }

    #endregion

    #region Public Members

    public void Reset()
    {
        // Drops the directory markers too, so a later ScanLocalPackages reads folders that were
        // already scanned again.
        _localManifests.Clear();
    }

    public Task ScanLocalPackage(
        string packagePath,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only before starting; once a file scan has begun it runs to the
        // end.
        return cancellationToken.IsCancellationRequested ? 
            Task.CompletedTask : 
            GetLocalPackageManifestAsync(packagePath);
    }

    public Task ScanLocalPackages(
        string path,
        CancellationToken cancellationToken)
    {
        return GetLocalPackageManifests(
            path,
            cancellationToken);
    }

    public PackageManifest? GetLocalPackageManifest(ArtifactId<PackageKey, SemanticVersion> id)
    {
        // Key and version are compared separately with their own equality helpers. When several
        // files hold the same id, the one returned follows the dictionary's enumeration order.
        return id == null ? 
            null : 
            _localManifests.Values
                .Where(m => m.Item1 != null)
                .Select(m => m.Item1)
                .Where(m => m.Key.PackageKeyEquals(id.Key) && m.Version.PackageVersionEquals(id.Version))
                .FirstOrDefault();
    }

    public PackageManifest? GetLocalPackageManifest(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !_environment.FileSystem.File.Exists(path))
        {
            return null;
        }

        try
        {
            // An uncached path is scanned synchronously first. A null Item1 left by that scan is
            // returned as is, so a file that failed once is not parsed again until Reset.
            if (!_localManifests.ContainsKey(path))
            {
                ScanLocalPackage(path, CancellationToken.None).GetAwaiter().GetResult();
            }
            if (_localManifests.ContainsKey(path))
            {
                return _localManifests[path].Item1;
            }
            // Reached only when the scan left no entry for the path; the metadata is then read
            // directly and not cached. Any exception, including one from the blocking waits,
            // yields null.
            using var download = GetMetadataDownloadFromFile(path).GetAwaiter().GetResult();
            return _packageHandler.GetPackageManifest(download);
        }
        catch
        {
            return null;
        }
    }

    public XDocument? GetLocalPackageManifestXml(ArtifactId<PackageKey, SemanticVersion> id)
    {
        // FirstOrDefault on the value tuple yields (null, null) when nothing matches, so Item2
        // gives null instead of throwing.
        return id == null ? 
            null : 
            _localManifests.Values
                .Where(entry => entry.Item1 != null)
                .Where(entry => entry.Item1.Key.PackageKeyEquals(id.Key) && entry.Item1.Version.PackageVersionEquals(id.Version))
                .FirstOrDefault()
                .Item2;
    }

    public XDocument? GetLocalPackageManifestXml(string packagePath)
    {
        // Unlike the manifest overload, blank paths and missing files are not rejected here. A
        // missing file leaves no entry and falls through to GetMetadataDownloadFromFile, and any
        // exception after that becomes null.
        if (packagePath == null)
        {
            return null;
        }

        try
        {
            if (!_localManifests.ContainsKey(packagePath))
            {
                ScanLocalPackage(packagePath, CancellationToken.None).GetAwaiter().GetResult();
            }
            if (_localManifests.ContainsKey(packagePath))
            {
                return _localManifests[packagePath].Item2;
            }
            using var download = GetMetadataDownloadFromFile(packagePath).GetAwaiter().GetResult();
            return _packageHandler.GetPackageManifestXml(download);
        }
        catch
        {
            return null;
        }
    }

    public IEnumerable<ArtifactId<PackageKey, SemanticVersion>> GetLocalVersions(PackageKey? key)
    {
        // The query is lazy: the filter and the projection into new PackageId values run again
        // each time the result is enumerated.
        return key == null ? 
            Enumerable.Empty<ArtifactId<PackageKey, SemanticVersion>>() : 
            _localManifests.Values
                .Select(v => v.Item1)
                .Where(manifest => manifest != null && manifest.Key.PackageKeyEquals(key))
                .Select(manifest => new PackageId(manifest!.Key, manifest.Version));
    }

    public string? GetLocalPackagePath(ArtifactId<PackageKey, SemanticVersion>? id)
    {
        if (id == null)
        {
            return null;
        }
        string? path = null;
        if (!_localManifests.IsEmpty)
        {
            // The default KeyValuePair from FirstOrDefault has a null Key, so an id with no cached
            // file gives null.
            path = _localManifests
                .Where(e => e.Value.Item1 != null)
                .Where(entry => id.PackageIdEquals(new PackageId(entry.Value.Item1.Key, entry.Value.Item1.Version)))
                .FirstOrDefault()
                .Key;
        }
        return path;
    }

    public async Task<RepositoryMetadataDownload?> GetMetadataDownloadFromFile(string? path)
    {
        if (string.IsNullOrEmpty(path) || !_environment.FileSystem.File.Exists(path))
        {
            return null;
        }
        TemporaryStream? metadataStream = null;
        // The package file is closed before the download is built, so the download depends only on
        // the temporary metadata stream.
        using (var fileStream = _environment.FileSystem.File.OpenRead(path))
        {
            // If analysis throws, the error is dropped and an empty stream is used below. Callers
            // then get a download built from no data rather than an exception.
            try
            {
                (_, metadataStream) = await FullPackageAnalyzer
                    .AnalyzeAsync(fileStream, _environment.FileSystem, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }
        if (metadataStream == null)
        {
            metadataStream = new TemporaryStream(Array.Empty<byte>(), _environment.FileSystem, 1024 * 1024);
        }
        // Rewinds so CreateFromStreamAsync reads the metadata from its first byte, whatever
        // position analysis left it at.
        metadataStream.Position = 0;
        return await RepositoryMetadataDownload.CreateFromStreamAsync(
            metadataStream, 
            null,
            _environment.FileSystem,
                new AsyncContext(null, CancellationToken.None));
    }

    /// <summary>
    /// This and the accessors below pass straight to the injected package handler; the local index
    /// plays no part.
    /// </summary>
    public PackageManifest? GetPackageManifest(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetPackageManifest(metadataDownload);
    }

    public List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> GetBrowseData(RepositoryBrowseDataDownload download)
    {
        return _packageHandler.GetBrowseData(download);
    }

    public XDocument? GetPackageManifestXml(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetPackageManifestXml(metadataDownload);
    }

    public CertificateInfo? GetCertificateInfo(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetCertificateInfo(metadataDownload);
    }

    public Deployment.Repository.Metadata.LocalizedStreamTable? GetLicenseAgreement(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetLicenseAgreement(metadataDownload);
    }

    public Stream? GetReleaseNotes(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetReleaseNotes(metadataDownload);
    }

    public Deployment.Repository.Metadata.LocalizedStreamTable? GetHtml(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetHtml(metadataDownload);
    }

    public bool HasThirdPartyLicenses(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.HasThirdPartyLicenses(metadataDownload);
    }

    public Deployment.Repository.Metadata.LocalizedStreamTable? GetThirdPartyLicenses(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetThirdPartyLicenses(metadataDownload);
    }

    public bool Is64BitCompatible(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.Is64BitCompatible(metadataDownload);
    }

    public SemanticVersion? GetLanguageModelVersion(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetLanguageModelVersion(metadataDownload);
    }

    public string? GetReleaseNotesUrl(ArtifactId<PackageKey, SemanticVersion> id)
    {
        return _packageHandler.GetReleaseNotesUrl(id);
    }

    public string? GetTeaserNotesUrl(ArtifactId<PackageKey, SemanticVersion> id)
    {
        return _packageHandler.GetTeaserNotesUrl(id);
    }

    public ICollection<string> GetTags(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetTags(metadataDownload);
    }

    public Stream? GetTeaserNotes(RepositoryMetadataDownload metadataDownload)
    {
        return _packageHandler.GetTeaserNotes(metadataDownload);
    }
    #endregion

    #region Private Members

    private Task GetLocalPackageManifests(
        string? path,
        in CancellationToken cancellationToken)
    {
        // A null path or an already cancelled token ends at once.
        if (path is null || cancellationToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }
        // A directory path is used as is; a file path scans its whole containing folder, e.g.
        // pkgs/a.package scans pkgs.
        string? dirPath = null;
        if (_environment.FileSystem.Directory.Exists(path))
        {
            dirPath = path;
        }
        else if (_environment.FileSystem.File.Exists(path))
        {
            dirPath = _environment.FileSystem.Path.GetDirectoryName(path);
        }
        dirPath = ELREVIA.Installer.IOUtils.GetFullPath(dirPath!)!;
        if (!string.IsNullOrEmpty(dirPath))
        {
            // TryAdd on the directory key makes each folder scan happen once. A second call, even
            // while the first is still running, gets a completed task.
            if (_localManifests.TryAdd(dirPath, (null, null)))
            {
                return GetLocalPackageManifestsAsync(dirPath, cancellationToken);
            }
        }
        return Task.CompletedTask;
    }

    private async Task GetLocalPackageManifestsAsync(
        string sourceDir,
        CancellationToken cancellationToken)
    {
        // Only files matching *.package are picked up, and each is parsed in turn. Cancellation is
        // checked before every file, so files parsed before cancellation stay cached.
        var packages = _environment.FileSystem.Directory.EnumerateFiles(sourceDir, "*.package");
        foreach (var packageFile in packages)
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            await GetLocalPackageManifestAsync(packageFile);
        }
    }

    private async Task GetLocalPackageManifestAsync(string? packageFile)
    {
        if (string.IsNullOrEmpty(packageFile) || !_environment.FileSystem.File.Exists(packageFile))
            return;
        // Claiming the path before parsing makes repeated or concurrent requests for the same file
        // return at once instead of parsing it twice. Such a caller can return before the manifest
        // is stored.
        if (!_localManifests.TryAdd(packageFile, (null, null)))
        {
            return;
        }
        // Any exception while reading or verifying is swallowed, leaving the (null, null)
        // placeholder in place.
        try
        {
            using (var download = await GetMetadataDownloadFromFile(packageFile))
            {
                var manifest = _packageHandler.GetPackageManifest(download);
                // Only a manifest whose id passes Verify replaces the placeholder; otherwise the
                // file still counts as scanned but has no manifest.
                if (new PackageId(manifest!.Key, manifest.Version).Verify())
                {
                    _localManifests[packageFile] = (manifest, _packageHandler.GetPackageManifestXml(download)!);
                }
            }
        }
        catch
        {
            // ignore
        }
    }
    #endregion
}
