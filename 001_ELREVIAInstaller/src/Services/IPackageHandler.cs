/*
 * Declares how package contents are read. The base interface works on a downloaded repository
 * metadata bundle and gives its manifest, licences, notes, tags and bitness. The local variant
 * also scans a folder for package files and answers the same kind of questions for packages on
 * this machine. GetMetadataDownloadFromFile links the two by turning a local file into a metadata
 * download that the base methods accept.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Deployment.Repository;
using Deployment.Repository.Metadata;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Reads manifests, notes and licences of packages.
    /// </summary>
    public interface IPackageHandler
    {
        PackageManifest GetPackageManifest(RepositoryMetadataDownload metadataDownload);

        List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> GetBrowseData(RepositoryBrowseDataDownload download);

        XDocument GetPackageManifestXml(RepositoryMetadataDownload metadataDownload);

        CertificateInfo GetCertificateInfo(RepositoryMetadataDownload metadataDownload);

        LocalizedStreamTable GetLicenseAgreement(RepositoryMetadataDownload metadataDownload);

        Stream GetReleaseNotes(RepositoryMetadataDownload metadataDownload);

        LocalizedStreamTable GetHtml(RepositoryMetadataDownload metadataDownload);

        bool HasThirdPartyLicenses(RepositoryMetadataDownload metadataDownload);

        bool Is64BitCompatible(RepositoryMetadataDownload metadataDownload);

        SemanticVersion GetLanguageModelVersion(RepositoryMetadataDownload metadataDownload);

        ICollection<string> GetTags(RepositoryMetadataDownload metadataDownload);

        Stream GetTeaserNotes(RepositoryMetadataDownload metadataDownload);

        LocalizedStreamTable GetThirdPartyLicenses(RepositoryMetadataDownload metadataDownload);

        /// <summary>
        /// Returns only a location for the notes, taken from the artifact id alone, whereas
        /// GetReleaseNotes needs the downloaded metadata.
        /// </summary>
        string GetReleaseNotesUrl(ArtifactId<PackageKey, SemanticVersion> id);

        string GetTeaserNotesUrl(ArtifactId<PackageKey, SemanticVersion> id);
    }

    /// <summary>
    /// A package handler that also knows package files on this machine.
    /// </summary>
    public interface ILocalPackageHandler : IPackageHandler
    {
        /// <summary>
        /// Asynchronous and cancellable; the lookups below answer from the packages on this
        /// machine.
        /// </summary>
        Task ScanLocalPackages(string path, CancellationToken cancellationToken = default);

        /// <summary>
        /// The result is nullable, so callers check it before use.
        /// </summary>
        PackageManifest? GetLocalPackageManifest(ArtifactId<PackageKey, SemanticVersion> id);

        PackageManifest? GetLocalPackageManifest(string path);

        XDocument? GetLocalPackageManifestXml(string packagePath);

        /// <summary>
        /// The key is nullable; the result is the ids of the versions found on this machine.
        /// </summary>
        IEnumerable<ArtifactId<PackageKey, SemanticVersion>> GetLocalVersions(PackageKey? key);

        /// <summary>
        /// Both the id and the result are nullable, so a caller must handle a missing path.
        /// </summary>
        string? GetLocalPackagePath(ArtifactId<PackageKey, SemanticVersion>? id);

        Task<RepositoryMetadataDownload?> GetMetadataDownloadFromFile(string? path);
    }
}
