/*
 * Convenience lookups over ILocalPackageHandler take a PackageInfo, find its package file and read
 * metadata values from it. Two tag-based checks work on an already loaded metadata download. Each
 * PackageInfo method builds its own download by blocking on GetMetadataDownloadFromFile and
 * disposes it before returning.
 */
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services;
public static class LocalPackageHandlerExtensions
{
    public static bool IsLocalPackage64BitCompatible(this ILocalPackageHandler handler, PackageInfo? info)
    {
        if (handler is null || info is null)
            return false;

        // A blank Path falls back to the file cached for this id by an earlier scan. With no
        // cached file the path is null, and GetMetadataDownloadFromFile returns a null download.
        string path = string.IsNullOrWhiteSpace(info.Path) ? handler.GetLocalPackagePath(info)! : info.Path;
        using var download = handler.GetMetadataDownloadFromFile(path).GetAwaiter().GetResult();
        // A null download counts as not 64-bit compatible.
        return download is not null && handler.Is64BitCompatible(download);
    }

    public static SemanticVersion? GetLocalPackageLanguageModelVersion(this ILocalPackageHandler handler, PackageInfo? info)
    {
        if (handler is null || info is null)
            return null;

        string path = string.IsNullOrWhiteSpace(info.Path) ? handler.GetLocalPackagePath(info)! : info.Path;
        using var download = handler.GetMetadataDownloadFromFile(path).GetAwaiter().GetResult();
        return handler.GetLanguageModelVersion(download);
    }

    public static ICollection<string>? GetTagsFromLocalPackage(this ILocalPackageHandler handler, PackageInfo? info)
    {
        if (handler is null || info is null)
            return new System.Collections.ObjectModel.Collection<string>();

        string path = string.IsNullOrWhiteSpace(info.Path) ? handler.GetLocalPackagePath(info)! : info.Path;
        using var download = handler.GetMetadataDownloadFromFile(path).GetAwaiter().GetResult();
        return handler.GetTags(download);
    }

    public static bool GetLocalTagsAndLanguageModelVersion(this ILocalPackageHandler handler, PackageInfo? info, out SemanticVersion? version, out ICollection<string>? tags)
    {
        version = null;
        tags = null;

        if (handler is null || info is null)
            return false;

        string path = string.IsNullOrWhiteSpace(info.Path) ? handler.GetLocalPackagePath(info)! : info.Path;
        // One download serves both reads, so the package is analysed once instead of twice.
        using var download = handler.GetMetadataDownloadFromFile(path).GetAwaiter().GetResult();
        version = handler.GetLanguageModelVersion(download);
        tags = handler.GetTags(download);
        // True only means that handler and info were given; version and tags can still be null
        // when no file was found.
        return true;
    }

    public static bool IsSecurity(this ILocalPackageHandler handler, RepositoryMetadataDownload? metadataDownload)
    {
        // The tag must match "Security" exactly through Contains, and a null tag collection counts
        // as false.
        return handler.GetTags(metadataDownload)?.Contains("Security") ?? false;
    }

    public static bool IsPreRelease(this ILocalPackageHandler handler,
        RepositoryMetadataDownload? metadataDownload,
        AddOnInformationService.IAddOnInformationService addOnInformationService)
    {
        var tags = handler.GetTags(metadataDownload);
        // Pre-release status is decided by the add-on information service from both the tags and
        // the manifest version.
        var version = handler.GetPackageManifest(metadataDownload).Version;
        return addOnInformationService.IsPreRelease(tags, version);
    }
}
