/*
 * Holds add-on installation caches keyed by an optional root folder and a package id. The
 * per-package cache is created on first request, and the per-version caches inside it are only
 * looked up, never created here.
 */
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using System.Collections.Concurrent;
using ELREVIA.Installer.Models.Repository;

namespace ELREVIA.Installer.Services;
public class PackageDependencyCache : IPackageDependencyCache
{

    /// <summary>
    /// The key pairs the folder, which may be null, with the package Guid, so the same package
    /// under two folders gets two separate caches.
    /// </summary>
    private readonly ConcurrentDictionary<Tuple<string, Guid>, AddOnInstallationCache> _cacheInstallationToAddOn = [];

    public AddOnInstallationCache GetAddOnInstallationCache(
        string? additionalRooFolder,
        PackageKey key)
    {
        // key.Id must have a value; reading Value on an empty Guid? throws
        // InvalidOperationException.
        if (_cacheInstallationToAddOn.TryGetValue(new Tuple<string, Guid>(additionalRooFolder, key.Id!.Value), out var addOnInstallationCache))
        {
            return addOnInstallationCache;
        }

        var result = new AddOnInstallationCache();
        _cacheInstallationToAddOn[new Tuple<string, Guid>(additionalRooFolder, key.Id!.Value)] = result;
        return result;
    }

    public AddOnVersionInstallationCache? GetAddOnVersionInstallationCache(
       string? additionalRooFolder,
       PackageKey key,
       SemanticVersion? version)
    {
        if (version is null)
        {
            return null;
        }

        var addOnCacheKey = new Tuple<string, Guid>(additionalRooFolder, key.Id!.Value);

        // Versions are matched by their ToString text. Null comes back when the package cache was
        // never created or the version has no entry.
        if (_cacheInstallationToAddOn.TryGetValue(addOnCacheKey, out var addOnInstallationCache) && addOnInstallationCache.VersionInstallationCaches.TryGetValue(version.ToString(), out var versionCache))
        {
            return versionCache;
        }

        return null;
    }
}
