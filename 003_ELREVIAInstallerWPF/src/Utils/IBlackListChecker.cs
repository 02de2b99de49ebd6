using ELREVIA.Installer.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Utils;

public interface IBlackListChecker
{
    /// <summary>
    /// The result tuple reports whether the check itself succeeded and, separately, which packages
    /// and add-ons are blocked; userAccepted is nullable, so callers must handle a missing
    /// value.
    /// </summary>
    public Task<(bool blackListUsed, bool? userAccepted, List<PackageInfo> removePackages, List<AddOn> updatePackages)> CheckPackageBlackList(IProductId update,
                                                                                                                    Installation installation);

    /// <summary>
    /// Same check, keyed by an installation path and an explicit package list instead of an
    /// installation object.
    /// </summary>
    public Task<(bool shouldCheckPackages, bool? confirmSelectionResult, List<PackageInfo> addOnsToRemove, List<AddOn> addOnsToInstall)> CheckPackageBlackList(
        string installationPath,
        List<PackageInfo> packages);
}
