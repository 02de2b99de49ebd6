using System;
using System.Collections.Generic;
using System.Linq;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

using Deployment.Repository.Package;

namespace ELREVIA.Installer
{
  /// <summary>
  /// Helpers that split and merge add-on lists by package key and version, using
  /// PackageHandler.Bare.VersionComparer so every version decision is ordered the same way.
  /// </summary>
  public static class AddOnExtensions
  {
    /// <summary>
    /// Gets equality comparer which considers unset <see cref="AddOn.Id"/> and unset <see cref="AddOn.Guid"/> to be not equal.
    /// </summary>
    /// <value>
    /// A instance of <see cref="AddOnEqualityComparer"/>.
    /// </value>
    public static IEqualityComparer<AddOn> AddOnEqualityComparer { get { return _addOnEqualityComparer; } }

    /// <summary>
    /// Detaches add-ons from specified installation in case they are already present in the given installation.
    /// </summary>
    /// <param name="addOns">The add-ons to be checked against the installation.</param>
    /// <param name="target">The target installation the list of add-ons must by checked against.</param>
    /// <returns>A list of add-ons which have been detached from <paramref name="addOns"/>.</returns>
    /// <remarks>A detached add-on instance either equals the one from <paramref name="addOns"/> or is newer against that. As an example: In case <paramref name="addOns"/> contains ELREVIA Development System of version <c>3.5.18.20</c> and <paramref name="target"/>
    /// in turn has ELREVIA Development System of version <c>3.5.15.0</c> installed the add-on instance in return for e.g.
    /// <code>
    /// addOns.DetachAlreadyInstalledAddOns(targetInstallation);
    /// </code>
    /// is ELREVIA Development System of version <c>3.5.15.0</c>.</remarks>
    public static List<AddOn> DetachAlreadyInstalledAddOns(this List<AddOn> addOns, Installation target)
    {
      var detached = new List<AddOn>();
      //iterate over all add-ons to check if they are already installed / exist
      foreach (var addOn in addOns.ToArray())
      {
        var key = addOn.Package.Key;
        var version = addOn.Package.Version;

        //search the highest version of the add-on in the target installation
        AddOn ownedAddOn = target.AddOns.Where(a => a.Package.Key.PackageKeyEquals(key))
          .OrderByDescending(a => a.Package.Version, PackageHandler.Bare.VersionComparer)
          .FirstOrDefault();

        //in case an add-on of the same type is already installed check the versions
        if (ownedAddOn != null)
        {
          var ownedAddOnVersion = ownedAddOn.Package.Version;
          //in case the owned version is equal or even newer then the add-on to be added
          var compareResult = PackageHandler.Bare.VersionComparer.Compare(ownedAddOnVersion, version);
          //-> remove the add-on to be added from the list and instead add the highest version found in the current installation
          if (compareResult >= 0)
          {
            detached.Add(ownedAddOn);
            addOns.Remove(addOn);
          }
        }
      }

      return detached;
    }

    /// <summary>
    /// Fetches unresolved add-ons from the list.
    /// </summary>
    /// <param name="addOns">Reference to the list of add-ons to remove unresolved add-ons from.</param>
    /// <returns>
    /// An container with removed unresolved add-ons.
    /// </returns>
    public static List<AddOn> DetachUnresolvedAddOns(this List<AddOn> addOns)
    {
      var detached = new List<AddOn>();

      // Snapshot for the same reason as above: the list is changed while it is walked.
      foreach (var addOn in addOns.ToArray())
      {
        // A null name is treated as the sign that the add-on could not be resolved.
        if (addOn.Name == null)
        {
          detached.Add(addOn);
          addOns.Remove(addOn);
        }
      }

      return detached;
    }

    /// <summary>
    /// Returns only highest versions of add-on ids.
    /// </summary>
    /// <param name="source">The add-ons to filter.</param>
    /// <returns>The highest version of each add-on in <paramref name="source"/>.</returns>
    public static IEnumerable<AddOn> OnlyHighestVersions(this IEnumerable<AddOn> source)
    {
      // A null source gives an empty sequence instead of throwing.
      if (source == null)
        yield break;

      // Groups by key only, so two entries differing only in version fall into one group; First
      // never throws because a group is never empty.
      foreach (var addonGroup in source.GroupBy(id => id.Package.Key))
      {
        yield return addonGroup.OrderByDescending(id => id.Package.Version, PackageHandler.Bare.VersionComparer).First();
      }
    }

    /// <summary>
    /// Adds specified item to collection if the collection does not contain an item with the same value for <see cref="ArtifactId{TKey,TVersion}.Key"/> as
    /// specified in argument <paramref name="item"/>.
    /// </summary>
    /// <param name="collection">Collection to check against and add item to.</param>
    /// <param name="item">Item to add to collection in case item with same value for <see cref="ArtifactId{TKey,TVersion}.Key"/> is not already present in <paramref name="collection"/>.</param>
    /// <returns><c>true</c> in case item has been added, otherwise <c>false</c>.</returns>
    public static bool AddIfNotPresent(this ICollection<AddOn> collection, AddOn item)
    {
      // Linear scan, so adding n items one by one costs O(n²) on large collections.
      if (!collection.Any(existing => existing.Package.PackageIdEquals(item.Package)))
      {
        collection.Add(item);
        return true;
      }

      return false;
    }

    /// <summary>
    /// Adds specified items to collection if the collection does not contain an item with the same value for <see cref="ArtifactId{TKey,TVersion}.Key"/> as
    /// specified in argument <paramref name="itemsToAdd"/>.
    /// </summary>
    /// <param name="collection">Collection to check against and add items to.</param>
    /// <param name="itemsToAdd">Items to add to collection in case item with same value for <see cref="ArtifactId{TKey,TVersion}.Key"/> is not already present in <paramref name="collection"/>.</param>
    public static void AddIfNotPresent(this ICollection<PackageInfo> collection, ICollection<PackageInfo> itemsToAdd)
    {
      foreach (var entry in itemsToAdd)
      {
        // Items in itemsToAdd that match each other are also filtered, since each added entry
        // becomes part of collection for the next check.
        if (!collection.Any(existing => existing.PackageIdEquals(entry)))
        {
          collection.Add(entry);
        }
      }
    }

    /// <summary>
    /// Gets the Package file within the package file storage.
    /// </summary>
    /// <param name="addOn">The add-on to get the package file for.</param>
    /// <param name="packageDbContext">The package database.</param>
    /// <param name="info">The information about the current installation.</param>
    /// <returns>The path to the package file within the package file storage.</returns>
    public static string GetPackageFileInPackageFileStorage(AddOn addOn, IPackageDBContext packageDbContext, IInstallationInfo info)
    {
      // Either a missing storage record or a missing storage directory yields null, so callers
      // must handle null rather than an empty path.
      string packageFileRelative = packageDbContext.GetFileStorageLocation(info, addOn.LocalKey);
      if (packageFileRelative == null)
      {
        return null;
      }
      var packageFileStorageDirectory = info.PackageFileStorageDirectory();
      if (packageFileStorageDirectory == null)
      {
        return null;
      }
      return System.IO.Path.Combine(packageFileStorageDirectory, packageFileRelative);
    }

    private static readonly Utils.AddOnEqualityComparer _addOnEqualityComparer = new Utils.AddOnEqualityComparer();
  }
}
