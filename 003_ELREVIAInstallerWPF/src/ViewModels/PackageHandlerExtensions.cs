/*
 * Adds view-facing helpers to package handlers: finding local add-on packages, turning certificate
 * info into PackageSignatureData, and getting metadata downloads from a local file or a
 * repository. It also unpacks release or teaser notes archives into a new folder per call so a
 * view can open the HTML file. The notes extractors prefer a file for the current UI language and
 * fall back to a neutral one, and any failure in them yields null. The metadata download from
 * GetMetadataDownload is what the signature and notes methods take as input.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using AP.Diagnostics;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utilities;
using ELREVIA.Installer.Utilities.Extensions;
using ELREVIA.Installer.WPF.Annotations;

using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Enhances package handler with code for the user interface.
/// </summary>
public static class PackageHandlerExtensions
{
    /// <summary>
    /// Read once, when the class is first used. For example, a German UI culture gives "de", so the
    /// localized name becomes release_notes_de.html. Later culture changes are not picked up.
    /// </summary>
    private static string Language { get; } = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

    private const string ReleaseNotesFile_Neutral = @"release_notes.html";
    private const string ReleaseNotesFile_Localized = @"release_notes_{0}.html";

    private const string TeaserNotesFile_Neutral = @"teaser_notes.html";
    private const string TeaserNotesFile_Localized = @"teaser_notes_{0}.html";

    /// <summary>
    /// Returns the path to the given add-on.
    /// </summary>
    /// <remarks>May be null if the package is not local.</remarks>
    [return: MaybeNull]
    public static string GetLocalPackagePath(this ILocalPackageHandler localPackageHandler, AddOn addOn)
    {
        // Only add-ons whose Description starts with "[LOCAL]", in any letter case, count as
        // local; a null Description gives false and so returns null.
        if (addOn.Description?.StartsWith("[LOCAL]", StringComparison.OrdinalIgnoreCase) ?? false)
        {
            return localPackageHandler.GetLocalPackagePath(addOn.Package);
        }
        return null;
    }

    /// <summary>
    /// Gets certificate information from a package as <see cref="PackageSignatureData"/>.
    /// </summary>
    /// <returns>A <see cref="PackageSignatureData"/> object or null if no certificate info is available.</returns>
    [return: MaybeNull]
    public static PackageSignatureData GetSignatureData(this IPackageHandler packageHandler, PackageInfo package,
        [RequireMetadataDownload] RepositoryMetadataDownload metadataDownload)
    {
        // A package key without an Id falls back to Guid.Empty. Null is returned when the handler
        // gives no info, or info without a certificate.
        var key = package.Key.Id ?? Guid.Empty;
        var version = package.Version.ToVersion();
        var info = packageHandler.GetCertificateInfo(metadataDownload);
        return info?.Certificate != null
            ? new PackageSignatureData(key, version, info.Certificate, info.TsaCertificate, info.TsaTimestamp)
            : null;
    }

    /// <summary>
    /// Gets the metadata download for a specified package.
    /// </summary>
    /// <param name="packageHandler">The current local package handler.</param>
    /// <param name="package">The package info for which the download should be fetched.</param>
    /// <param name="packageRepository">The repository to fetch the metadata from. If null, the file of the local package is
    /// interpreted.</param>
    [return: RequireMetadataDownload]
    public static async Task<RepositoryMetadataDownload> GetMetadataDownload(
        this ILocalPackageHandler packageHandler, PackageInfo package, IPackageRepository packageRepository)
    {
        // The local file wins; the repository is asked only when the file yields null. With no
        // repository the result is a completed null task, so callers can receive null.
        var localFileMetadataDownload = await packageHandler.GetMetadataDownloadFromFile(package.Path);
        return localFileMetadataDownload ?? await (packageRepository?.GetMetadataAsync(package.Key, package.Version) ??
                                                   Task.FromResult<RepositoryMetadataDownload>(null));
    }

    [return: MaybeNull]
    public static string ExtractReleaseNotes(this IPackageHandler packageHandler,
        [RequireMetadataDownload]RepositoryMetadataDownload metadataDownload)
    {
        // The using keeps the stream open for the ZipArchive and disposes it when the method
        // returns, on every path.
        using var releaseNotesStream = packageHandler.GetReleaseNotes(metadataDownload);
        if (releaseNotesStream == null)
        {
            return null;
        }

        try
        {
            using var zipStream = new ZipArchive(releaseNotesStream);
            // A random folder name gives each call its own extraction target, so files from
            // earlier extractions never collide with new ones.
            var tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AP",
                "WebView2", "ValreFen", "Release Notes", Path.GetRandomFileName());
            zipStream.ExtractToDirectory(tempPath);

            // Entries are expected under a "Release Notes" folder inside the archive. With
            // Language "fr", release_notes_fr.html is tried first, then release_notes.html, and if
            // neither exists the result is null.
            var localFilePath = Path.Combine(tempPath, "Release Notes", string.Format(ReleaseNotesFile_Localized, Language));
            if (File.Exists(localFilePath))
            {
                return localFilePath;
            }

            var neutralFilePath = Path.Combine(tempPath, "Release Notes", ReleaseNotesFile_Neutral);
            if (File.Exists(neutralFilePath))
            {
                return neutralFilePath;
            }
        }
        catch
        {
            // ignored
        }

        // Reached when no candidate file exists, or when opening or extracting the archive throws,
        // since the catch swallows every exception.
        return null;
    }

    public static string GetTeaserNotesUri(this IPackageHandler packageHandler,
        ArtifactId<PackageKey, SemanticVersion> id)
    {
        // Only forwards to the handler; nothing is downloaded or extracted here.
        return packageHandler.GetTeaserNotesUrl(id);
    }

    [return: MaybeNull]
    public static string ExtractTeaserNotes(this IPackageHandler packageHandler,
        [RequireMetadataDownload]RepositoryMetadataDownload metadataDownload)
    {
        // Same flow as ExtractReleaseNotes, but using a "Teaser Notes" folder both in the target
        // path and inside the archive, and teaser_notes file names.
        using var teaserNotesStream = packageHandler.GetTeaserNotes(metadataDownload);
        if (teaserNotesStream == null)
        {
            return null;
        }

        try
        {
            using var zipStream = new ZipArchive(teaserNotesStream);
            var tempPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "AP", "WebView2", "ValreFen", "Teaser Notes", Path.GetRandomFileName());
            zipStream.ExtractToDirectory(tempPath);

            var localFilePath =
                Path.Combine(tempPath, "Teaser Notes", string.Format(TeaserNotesFile_Localized, Language));
            if (File.Exists(localFilePath))
            {
                return localFilePath;
            }

            var neutralFilePath = Path.Combine(tempPath, "Teaser Notes", TeaserNotesFile_Neutral);
            if (File.Exists(neutralFilePath))
            {
                return neutralFilePath;
            }
        }
        catch
        {
            // ignored
        }

        return null;
    }
}
