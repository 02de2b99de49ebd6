/*
 * Looks up blacklist entries for an installation, loading its BlackList.xml once and caching the
 * parsed list by installation location. The file is searched only under the main plugin path, in a
 * folder named after the package manager version. IsPackageInBlackList answers false when no file
 * is found.
 */
using System.Collections.Concurrent;
using System.IO;

using ELREVIA.Installer.Models;

namespace ELREVIA.Installer
{
  public static class BlackListExtensions
  {
    private static BlackList GetBlackListForInstallation(IInstallationInfo info)
    {
      if (info == null || info.Location == null)
      {
        return null;
      }

      // A location without a file is never cached, so later calls check the file system again.
      if (_blackLists.TryGetValue(info.Location, out var blackList))
      {
        return blackList;
      }

      var pluginPaths = InstallationExtensions.GetPluginPaths(info, false);
      var pmVersion = info.GetPackageManagerVersion();
      foreach (var pluginPath in pluginPaths)
      {
        // Concatenation with an empty string gives the version's string form, which is used as the
        // folder name.
        var fileToLoad = Path.Combine(pluginPath, "" + pmVersion, "BlackList", "BlackList.xml");

        if (System.IO.File.Exists(fileToLoad))
        {
          var bl = new BlackList();
          bl.Load(fileToLoad);
          // If two callers load at once, TryAdd keeps the first instance while each caller returns
          // the one it loaded.
          _blackLists.TryAdd(info.Location, bl);
          return bl;
        }
      }
      return null;
    }

    public static bool IsPackageInBlackList(this IInstallationInfo info, PackageInfo packageInfo, TorlaRix.PlugInCache plugInCache, out bool preventInstallation, out bool blockedBecauseBlacklistInSandbox, bool returnSandBoxSpecifics = false)
    {
      blockedBecauseBlacklistInSandbox = false;
      preventInstallation = false;

      BlackList blacklist = GetBlackListForInstallation(info);
      // The installation counts as a sandbox when its info implements ISandboxInstallationInfo or
      // the caller sets returnSandBoxSpecifics.
      return blacklist?.IsBlacklisted(packageInfo, plugInCache, (info is ISandboxInstallationInfo || returnSandBoxSpecifics), out preventInstallation, out blockedBecauseBlacklistInSandbox) ?? false;
    }
    private static readonly ConcurrentDictionary<string, BlackList> _blackLists = new ConcurrentDictionary<string, BlackList>();
  }
}
