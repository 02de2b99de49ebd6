/*
 * Helpers on IPackageHandler turn package metadata into results a caller can use directly: a
 * certificate verification state, or license HTML re-encoded to UTF-8. Certificate checks verify
 * the whole package file when it exists, and otherwise the certificates read from the metadata.
 * License HTML from either source goes through the byte-level UTF-8 encoder at the end of the
 * class.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services;
public static class PackageHandlerExtensions
{
    public static CertificateInformation ExtractAndVerifyCertificates(
        this IPackageHandler packageHandler,
        PackageInfo packageInfo,
        RepositoryMetadataDownload metadataDownload,
        ICertificateService certificateService)
    {
        // A key without an id becomes Guid.Empty, and the semantic version is converted to
        // System.Version for the overload below.
        Guid id = packageInfo.Key.Id ?? Guid.Empty;
        Version version = packageInfo.Version.ToVersion();

        return packageHandler.ExtractAndVerifyCertificates(
            id,
            version,
            packageInfo.Path,
            metadataDownload,
            certificateService);
    }

    /// <summary>
    ///     Extracts and verifies a certificate of a package.
    /// </summary>
    /// <param name="metadataDownload"> A metadataDownload of a package </param>
    public static CertificateInformation ExtractAndVerifyCertificates(
        this IPackageHandler packageHandler,
        Guid id,
        Version version,
        string? packagePath,
        RepositoryMetadataDownload metadataDownload,
        ICertificateService certificateService)
    {
        CertificateInfo? certificateInfo = packageHandler.GetCertificateInfo(metadataDownload);
        var certificateInformation = new CertificateInformation(id, version, certificateInfo);

        // Uses System.IO.File directly, where a null or absent path gives false. Packages known
        // only from metadata are then checked by their embedded certificate, timestamp authority
        // certificate and timestamp.
        if (!File.Exists(packagePath))
        {
            certificateInformation.VerificationState = certificateService.VerifyPackageCertificates(
                certificateInformation.Certificate,
                certificateInformation.TSACertificate,
                certificateInformation.TSATimestamp);
        }
        else
        {
            // With a file on disk the whole file is verified; the certificates and timestamp it
            // reports are discarded and only the state is kept.
            certificateInformation.VerificationState = certificateService.VerifyPackageFile(
                packagePath,
                out X509Certificate2? _,
                out DateTime _,
                out X509Certificate2? _);
        }

        return certificateInformation;
    }

    public static string? GetLicenseAgreementHtml(this IPackageHandler packageHandler, RepositoryMetadataDownload metadataDownload)
    {
        // A missing license table gives a null stream, which the encoder turns into null.
        using var stream = packageHandler.GetLicenseAgreement(metadataDownload)?.OpenLocalized();
        return EncodeHtmlAsUTF8(stream);
    }

    public static string? ExtractThirdPartyLicensesHtml(this IPackageHandler packageHandler, RepositoryMetadataDownload metadataDownload)
    {
        if (!packageHandler.HasThirdPartyLicenses(metadataDownload))
        {
            return null;
        }

        // Third-party licenses are read as a zip archive, and the first .html entry at the archive
        // root (no '/' in its name) is returned. A missing stream, an unreadable archive or no
        // such entry all yield null.
        try
        {
            using var stream = packageHandler.GetThirdPartyLicenses(metadataDownload)?.OpenLocalized();
            using ZipArchive zipArchive = new(stream!);

            var htmlEntry = zipArchive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".html") && !e.FullName.Contains('/'));
            if (htmlEntry != null)
            {
                using var htmlStream = htmlEntry.Open();
                using var htmlReader = new BinaryReader(htmlStream);
                return EncodeHtmlAsUTF8(htmlReader.ReadBytes((int)htmlEntry.Length));
            }
        }
        catch
        {
            // Intentionally left empty
        }

        return null;
    }

    private static string? EncodeHtmlAsUTF8(Stream? htmlStream)
    {
        if (htmlStream == null)
            return null;

        using var reader = new BinaryReader(htmlStream);
        // Reads the whole stream in one call, so the stream must report its Length.
        var htmlBytes = reader.ReadBytes((int)htmlStream.Length);

        return EncodeHtmlAsUTF8(htmlBytes);
    }

    private static string? EncodeHtmlAsUTF8(byte[]? htmlBytes)
    {

        // Empty input gives null, the same as missing input.
        if (htmlBytes == null || htmlBytes.Length == 0)
            return null;

        Encoding encoding = Encoding.UTF8;
        try
        {
            // The bytes are first decoded as UTF-8 only to find a charset declaration; the regex
            // captures the text after charset= up to the next quote.
            var html = encoding.GetString(htmlBytes);
            Regex charsetRegex = new("<meta.*?charset=\"?([^\"']+)\"?");
            var match = charsetRegex.Match(html);
            if (match is not null && match.Groups.Count > 1)
            {
                var charset = match.Groups[1].Value;

                // For content="text/html; charset=iso-8859-1" the capture is iso-8859-1. The bytes
                // are then decoded with that code page, and each copy of the matched tag text gets
                // utf-8 in place of the charset name, so the declaration matches the returned
                // string.
                if (!charset.Equals("utf-8", StringComparison.OrdinalIgnoreCase))
                {
                    // need to repair html charset header
                    var tag = match.Groups[0].Value;

                    //we need another encoder, whyever there is no possibility to create generic ones
                    Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    encoding = Encoding.GetEncoding(charset);
                    var sourceHtml = encoding.GetString(htmlBytes);
                    var replacedTag = tag.Replace(charset, "utf-8");
                    return sourceHtml.Replace(tag, replacedTag);
                }
            }
            return html;
        }
        catch
        {
            // Any failure, such as an unknown charset name, falls back to decoding with encoding,
            // which is still UTF-8 unless GetEncoding had already succeeded.
            return encoding.GetString(htmlBytes);
        }
    }
}
