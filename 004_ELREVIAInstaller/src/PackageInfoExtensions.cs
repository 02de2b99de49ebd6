using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer;

/// <summary>
/// Provides various extension methods helpful when installing packages.
/// </summary>
public static class PackageInfoExtensions
{
    /// <summary>
    /// Removes all already installed packages from a list of packages to install.
    /// </summary>
    /// <param name="packages">The packages to filter.</param>
    /// <param name="target">The target installation (can be <c>null</c>).</param>
    public static void DetachAlreadyInstalled(this IList<PackageInfo> packages, Installation? target,
        ICustomization customization)
    {
        // With no target or no installed add-ons, the list is left unchanged.
        if (target?.AddOns is null)
        {
            return;
        }

        // The loop walks a snapshot because packages are removed from the list while iterating.
        foreach (PackageInfo package in packages.ToArray())
        {
            PackageKey key = package.Key;
            SemanticVersion versionToInstall = package.Version;

            // first check whether installed AddOn uses core PackageManager that accepts potential duplicates
            if (target.GetPackageManagerVersion()
                      .IsGreaterOrEqual(new SemanticVersion("3.5.20.10")))
            {
                // second perform a coarse check whether package key and version are matching
                if (target.AddOns.Where(a => a.Package.Key.PackageKeyEquals(key))
                          .Any(x => x.Package.Version.PackageVersionEquals(versionToInstall)))
                {
                    packages.Remove(package);
                }

                continue;
            }

            // now go into details and compare versions wrt to vendor
            var addon = target.AddOns.Where(a => a.Package.Key.PackageKeyEquals(key))
                              .OrderByDescending(a => a.Package.Version, PackageHandler.Bare.VersionComparer)
                              .FirstOrDefault();
            if (addon is null)
            {
                continue;
            }

            // at this point, we know that we have to check for side-by-side installation (by vendor)

            // for packages of the listed vendors we're having a StrictPolicy for side-by-side installation
            if (AllowMultipleVersions(addon.Vendor ?? "", package, addon, customization))
            {
                // only for matching version (no higher version), we skip it here, 
                // installing a higher version will be handled by overwriting the older one (installing side-by-side of the same version makes no sense at all). 
                if (!addon.Package.Version.Equals(package.Version))
                {
                    continue;
                }
            }

            // Without that permission, any installed version equal to or above the requested one
            // drops the package. Example: with 2.1 installed, 2.0 and 2.1 are dropped and 2.2
            // stays.
            if (addon.Package.Version.IsGreaterOrEqual(versionToInstall))
            {
                packages.Remove(package);
            }
        }
    }

    /// <summary>
    /// Verify according to the tag from the PackageInfo and the vendor whether installation of the same version is allowed (without overriding)
    /// </summary>
    private static bool AllowMultipleVersions(string vendor, PackageInfo packageToInstall,
        PackageInfo installedPackage, ICustomization customization)
    {
        // These vendors always get false, ignoring customization and tags. The comparison is exact
        // and case-sensitive.
        if (vendor.Equals("ELREVIA GmbH", StringComparison.InvariantCulture) ||
            vendor.Equals("3S-Smart Software Solutions GmbH", StringComparison.InvariantCulture) ||
            vendor.Equals("ELREVIA Development GmbH", StringComparison.InvariantCulture) ||
            vendor.Equals("3S-Smart Software Solutions", StringComparison.InvariantCulture))
        {
            return false;
        }

        // The customization callback is checked before the installed package's tags; a true from
        // it is enough.
        if (customization.TryGetValue("App", "AllowOlderVersions",
                out Func<Guid?, SemanticVersion, bool>? getAdditionalSettingForPackage) &&
            getAdditionalSettingForPackage(packageToInstall.Key.Id, packageToInstall.Version))
        {
            return true;
        }

        return installedPackage.Tags?.Contains("AllowOlderVersions") ?? false;
    }

    /// <summary>
    /// Removes all unresolved packages from the packages to install.
    /// </summary>
    /// <param name="packages">The packages to filter.</param>
    /// <returns>The list of unresolved dependencies.</returns>
    public static List<PackageInfo> DetachUnresolved(this IList<PackageInfo> packages)
    {
        // Any missing package is detached here, whether it is optional or not.
        return packages.Detach(pi => pi.Status.Availability == PackageAvailability.Missing);
    }

    /// <summary>
    /// Removes all dependencies that will be installed explicitly (are part of the packages to install) from the
    /// packages to install.
    /// </summary>
    /// <param name="packages">The packages to filter.</param>
    /// <returns>The list of removed explicit dependencies.</returns>
    public static List<PackageInfo> DetachDependencies(this IList<PackageInfo> packages)
    {
        return packages.Detach(p => p.Status.IsDependency);
    }

    /// <summary>
    /// Removes all packages that apply a certain predicate.
    /// </summary>
    /// <param name="packages">The packages to filter.</param>
    /// <param name="predicate">The predicate to apply.</param>
    /// <returns>A list of removed packages that applied the predicate.</returns>
    public static List<PackageInfo> Detach(this IList<PackageInfo> packages, Func<PackageInfo, bool> predicate)
    {
        // The matches are materialized first, so removing them never modifies the sequence being
        // enumerated.
        List<PackageInfo> detached = packages.Where(predicate).ToList();
        foreach (PackageInfo package in detached)
        {
            packages.Remove(package);
        }

        return detached;
    }

    /// <summary>
    /// Adds a given <see cref="PackageInfo"/> to a given collection of <see cref="PackageInfo"/>s
    /// if a <see cref="PackageInfo"/> with the same Id should not be present in the collection.
    /// </summary>
    /// <param name="collection">The collection <see cref="PackageInfo"/> is added to.</param>
    /// <param name="item">The <see cref="PackageInfo"/> that is added to the collection.</param>
    /// <returns>
    /// <see langword="true"/>> if <paramref name="item"/> is added.
    /// <see langword="false"/> if a <see cref="PackageInfo"/> in <paramref name="collection"/> with the same Id is present.
    /// </returns>
    public static bool AddIfNotPresent(this ICollection<PackageInfo> collection, PackageInfo item)
    {
        // Only the package ID is compared, so an item with a different version of an existing ID
        // is still rejected.
        if (collection.Any(existing => existing.PackageIdEquals(item)))
        {
            return false;
        }

        collection.Add(item);
        return true;
    }
}
