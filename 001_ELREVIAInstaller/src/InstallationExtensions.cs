using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using ELREVIA.Installer.Matchers;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;

using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Search.Package;

namespace ELREVIA.Installer
{
  public static class InstallationExtensions
  {
    /// <summary>
    /// The package key of the visualization.
    /// </summary>
    private static readonly PackageKey Key_Visu = new PackageKey() { Id = new Guid("3328F7BD-A81C-4F41-8EE9-4D5A588A4882"), Id2 = "ELREVIA.Visualization" };

    /// <summary>
    /// Determines if the given string is a valid installation name on the current filesystem.
    /// </summary>
    /// <remarks>
    /// Such a name:
    ///  - must be trimmed, i.e. must not contain leading or trailing whitespace,
    ///  - must not contain portions of relative path commands, e.g., ".." sequences must not appear,
    ///  - must only consist of valid file path characters,
    ///  - must be a simple filename, i.e. relative paths and absolute paths are invalid.
    /// </remarks>
    /// <param name="installationName">The name to validate.</param>
    /// <returns>A value indicating whether the provided name represents a valid installation name on the current filesystem.</returns>
    public static bool IsValidInstallationName(this string installationName)
    {
      // installation names must not be null or empty
      if (string.IsNullOrWhiteSpace(installationName))
      {
        return false;
      }

      // installation names must be trimmed
      if (installationName.Trim() != installationName)
      {
        return false;
      }

      // installation names must not contain portions of relative path commands, e.g., ".." sequences must not appear
      if (installationName.Contains(".."))
      {
        return false;
      }

      // installation names must be simple filenames (no absolute paths, no relative paths)
      if (!IOUtils.IsValidFilePath(installationName, false) || Path.GetFileName(installationName) != installationName)
      {
        return false;
      }

      return true;
    }

    public static bool EqualsInstallationName(this string installationName, string otherInstallationName)
    {
      // installation names must not be null or empty
      if (string.IsNullOrWhiteSpace(installationName) && string.IsNullOrWhiteSpace(otherInstallationName))
      {
        return true;
      }

      // Case and surrounding whitespace are ignored.
      if (installationName?.Trim().ToUpperInvariant() == otherInstallationName?.Trim().ToUpperInvariant())
      {
        return true;
      }

      return false;
    }

    public async static Task<Installation> CreateInstallationFolder(this Installation sourceInstallation, string name, IPackageManagerService packageManagerService)
    {
      if (sourceInstallation == null)
      {
        throw new ArgumentNullException(nameof(sourceInstallation));
      }

      if (name == null)
      {
        throw new ArgumentNullException(nameof(name));
      }

      if (string.IsNullOrWhiteSpace(name))
      {
        throw new ArgumentException("Value cannot be empty or whitespace", nameof(name));
      }

      var target = Installation.FromEssentials(sourceInstallation, name);
      // Null signals that the folder already exists; nothing is created or changed then.
      if (Directory.Exists(target.Info.AdditionalRootDirectory))
      {
        return null;
      }

      Directory.CreateDirectory(target.Info.AdditionalRootDirectory);
      Directory.CreateDirectory(target.Info.PlugInsDirectory());
      Directory.CreateDirectory(target.Info.PackageDBDirectory());
      Directory.CreateDirectory(target.Info.PackageFileStorageDirectory());

      // Clears package state in the new folder after the directories exist.
      await packageManagerService.UninstallAll(target, true);

      return target;
    }

    /// <summary>
    /// Creates a dictionary of <see cref="PackageKey"/> to <see cref="ArtifactId{TKey,TVersion}"/> from an <see cref="Installation"/>.
    /// </summary>
    /// <param name="installation">The installation to create the dictionary from.</param>
    /// <returns>The dictionary with <see cref="PackageKey"/> and <see cref="ArtifactId{TKey,TVersion}"/> pairs.</returns>
    public static IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>> CreatePackageDictionary(this Installation installation)
    {
      var addOns = new Dictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>>();
      foreach (var packageId in installation.AddOns.Select(addon => addon.Package))
      {
        // Add greatest version of each AddOn (e.g. all plugins can be installed in multiple versions)
        if (!addOns.ContainsKey(packageId.Key) || PackageHandler.Bare.VersionComparer.Compare(addOns[packageId.Key].Version, packageId.Version) < 0)
        {
          addOns[packageId.Key] = packageId;
        }
      }

      // RULE "The greatest version of each modular product's visualization library is installed by default."
      // As visualization libraries are not always installed properly and since the installer currently handles
      // versionless plugins arbitrarily, we need to make sure that the greatest version of an
      // installed visualization library is actually used.
      if (installation.ProductId.IsModular && !addOns.ContainsKey(Key_Visu) && installation.ProductId.Generation.Major < 4)
      {
        // The visualization version is taken from the product generation, for example 3.5 gives
        // 3.5.
        addOns[Key_Visu] = new ArtifactId<PackageKey, SemanticVersion>(Key_Visu, new SemanticVersion(installation.ProductId.Generation.ToString()));
      }

      return addOns;
    }

    /// <summary>
    /// Gets the version of the package manager.
    /// </summary>
    /// <param name="installation">The installation to look up.</param>
    /// <returns>The package manager version.</returns>
    public static SemanticVersion GetPackageManagerVersion(this Installation installation)
    {
      return installation.Info.GetPackageManagerVersion();
    }

    internal static string[] GetPluginPaths(IInstallationInfo info, bool considerAdditionalFolder = true)
    {
      // The main folder is listed last when both paths are used.
      var path = Path.Combine(info.RootDirectory, info.RelativePluginsPath, "90d7f9d2-27c9-4789-8250-6c18262b4a0e");
      var additionalPath = Path.Combine(info.AdditionalRootDirectory, info.RelativePluginsPath, "90d7f9d2-27c9-4789-8250-6c18262b4a0e");
      var pluginDirs = (info.IsAdditionalFolder() && considerAdditionalFolder) ? new[] { additionalPath, path } : new[] { path };

      return pluginDirs;
    }

    internal static void IteratePluginDirectories(string[] pluginDirs, Action<string, SemanticVersion> act)
    {
      foreach (var dir in pluginDirs.Where(dir => Directory.Exists(dir)))
      {
        foreach (var versionDir in Directory.GetDirectories(dir))
        {
          SemanticVersion version;
          // Only subfolders whose names parse as versions are visited.
          if (SemanticVersion.TryParse(Path.GetFileName(versionDir), out version))
          {
            act?.Invoke(versionDir, version);
          }
        }
      }
    }

    /// <summary>
    /// Gets the version of the package manager from the protected folder.
    /// </summary>
    /// <param name="info">InstallationInfo that provides protected folder.</param>
    /// <returns>The package manager version from the protected folder.</returns>
    public static SemanticVersion GetPackageManagerVersion(this IInstallationInfo info)
    {
      var result = new SemanticVersion("0.0.0.0");
      var pluginDirs = GetPluginPaths(info);
      IteratePluginDirectories(pluginDirs, (versionDir, currentVersion) =>
      {
        var protectedCopy = Path.Combine(versionDir, "PackageManagement.plugin.dll");
        if (File.Exists(protectedCopy))
        {
          // The highest version across all plugin directories wins.
          if (PackageHandler.Bare.VersionComparer.Compare(currentVersion, result) > 0)
          {
            result = currentVersion;
          }
        }
      });
      return result;
    }
  }
}
