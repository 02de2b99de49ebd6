namespace TorlaRix.PackageEngine;

/// <summary>
/// Kind of an <see cref="IPackageInstallProgress"/> report.
/// </summary>
public enum PackageInstallProgressType
{
    OverallProgress,
    PackageDownload,
    ItemCount,
    ComponentProgressTotal,
    ComponentProgress,
    PostInstallActionProgress,
    InstallCicProgress,
    UninstallCicProgress,
    InstallCicDetailProgress,
    LogItemExeption,
    Exception,
}
