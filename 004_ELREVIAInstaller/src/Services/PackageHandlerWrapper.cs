/*
 * Wraps a PackageHandler built from the given environment behind IPackageHandler and passes most
 * metadata calls straight through to it. The lookups for license agreement, release notes, HTML
 * and third-party licenses turn any exception into a null result. The 64-bit check is relaxed for
 * packages whose manifest holds no "PlugIn" items. Release and teaser note URLs start from
 * ReleaseNotesHelper and may be replaced by the first injected provider that offers one.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Utils;
using Deployment.Repository;
using Deployment.Repository.Metadata;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    [ExcludeFromCodeCoverage]
    public sealed class PackageHandlerWrapper : IPackageHandler
    {
        /// <summary>
        /// Owned by this wrapper and created once in the constructor; every delegating member calls
        /// through this one instance.
        /// </summary>
        private readonly PackageHandler _packageHandler;
        private readonly IEnumerable<IPackageInfoProvider> _packageInfoProviders;

        public PackageHandlerWrapper(Deployment.Common.IEnvironment environment, IEnumerable<IPackageInfoProvider> packageInfoProviders)
        {
            _packageHandler = new PackageHandler(environment);
            // A null provider list becomes an empty sequence, so CustomizeUrl needs no null check
            // and simply returns the proposed URL.
            _packageInfoProviders = packageInfoProviders ?? Enumerable.Empty<IPackageInfoProvider>();
        }

        public PackageManifest GetPackageManifest(RepositoryMetadataDownload metadataDownload)
        { 
            return _packageHandler.GetPackageManifest(metadataDownload);
        }

        public List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> GetBrowseData(RepositoryBrowseDataDownload download)
        {
            return _packageHandler.GetBrowseData(download);
        }

        public XDocument GetPackageManifestXml(RepositoryMetadataDownload metadataDownload)
        {
            return _packageHandler.GetPackageManifestXml(metadataDownload);
        }

        public CertificateInfo GetCertificateInfo(RepositoryMetadataDownload metadataDownload)
        { 
            return _packageHandler.GetCertificateInfo(metadataDownload);
        }

        public LocalizedStreamTable GetLicenseAgreement(RepositoryMetadataDownload metadataDownload)
        {
            try
            {
                // Any exception from the handler is caught and turned into null, so callers must
                // treat null as "no agreement available".
                return _packageHandler.GetLicenseAgreement(metadataDownload);
            }
            catch
            {
                return null;
            }
        }

        public Stream GetReleaseNotes(RepositoryMetadataDownload metadataDownload)
        {
            try
            {
                // Failures are reported as a null stream rather than thrown.
                return _packageHandler.GetReleaseNotes(metadataDownload);
            }
            catch
            {
                return null;
            }
        }

        public LocalizedStreamTable GetHtml(RepositoryMetadataDownload metadataDownload)
        { 
            try
            {
                // A failing lookup gives null, the same as the other guarded lookups.
                return _packageHandler.GetHtml(metadataDownload);
            }
            catch
            {
                return null;
            }
        }

        public bool HasThirdPartyLicenses(RepositoryMetadataDownload metadataDownload)
        {
            return _packageHandler.HasThirdPartyLicenses(metadataDownload);
        }

        public bool Is64BitCompatible(RepositoryMetadataDownload metadataDownload)
        {
            // The manifest XML is loaded only when the handler answers false. For example, false
            // plus a manifest with no PlugIn items gives true, while false plus one PlugIn item
            // stays false.
            bool bIs64Bit = _packageHandler.Is64BitCompatible(metadataDownload);

            // If the package does not contains any PlugIn ("PlugIn" items), then we can treat this package as 64bit compatible.

            if (!bIs64Bit && !PackageManifestXml.GetAllItemElements(GetPackageManifestXml(metadataDownload), "PlugIn").Any())
                bIs64Bit = true;

            return bIs64Bit;
        }

        public SemanticVersion GetLanguageModelVersion(RepositoryMetadataDownload metadataDownload)
        {
            return _packageHandler.GetLanguageModelVersion(metadataDownload);
        }

        public ICollection<string> GetTags(RepositoryMetadataDownload metadataDownload)
        {
            return _packageHandler.GetTags(metadataDownload);
        }

        public Stream GetTeaserNotes(RepositoryMetadataDownload metadataDownload)
        {
            // Unlike GetReleaseNotes, this call has no try/catch, so exceptions from the handler
            // reach the caller.
            return _packageHandler.GetTeaserNotes(metadataDownload);
        }

        public LocalizedStreamTable GetThirdPartyLicenses(RepositoryMetadataDownload metadataDownload)
        {
            try
            {
                // A failing lookup gives null, so callers cannot tell a missing third-party
                // license table from an error.
                return _packageHandler.GetThirdPartyLicenses(metadataDownload);
            }
            catch
            {
                return null;
            }
        }

        public string GetReleaseNotesUrl(ArtifactId<PackageKey, SemanticVersion> id)
        { 
            string proposedUrl = ReleaseNotesHelper.GetReleaseNotesUrl(id);
            // Passing false marks this as a release-notes request, not a teaser request, when the
            // providers are asked.
            return CustomizeUrl(id, proposedUrl, false);
        }

        public string GetTeaserNotesUrl(ArtifactId<PackageKey, SemanticVersion> id)
        {
            string proposedUrl = ReleaseNotesHelper.GetTeaserNotesUrl(id);
            return CustomizeUrl(id, proposedUrl, true);
        }

        private string CustomizeUrl(ArtifactId<PackageKey, SemanticVersion> id, string proposedUrl, bool teaser)
        {
            // Providers are asked lazily and in order, and the search stops at the first non-null
            // URL. For example, with answers null, "a", "b", the result is "a" and the third
            // provider is never called. If every provider returns null, or there are none, the
            // proposed URL is returned.
            return _packageInfoProviders.Select(provider => provider.GetNotesUrl(
                    new DefaultPackageId(id), proposedUrl, teaser, ReleaseNotesHelper.Language))
                .Where(url => url != null)
                .FirstOrDefault() ?? proposedUrl;
        }
    }
}
