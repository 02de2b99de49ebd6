/*
 * An uninstall report wraps either UninstallProgressData or an exception, and the other property
 * stays null. The data classes carry a name with current and total counts, and uninstall data adds
 * a version and a nullable success flag.
 */
using System;

namespace TorlaRix.PackageEngine;

public class PackageUninstallProgress : IPackageUninstallProgress
{
    public UninstallProgressData ProgressData { get; }

    public Exception Error { get; }

    public PackageUninstallProgress(UninstallProgressData data) => this.ProgressData = data;

    public PackageUninstallProgress(Exception ex) => this.Error = ex;
}

public class ProgressData(string name, int current, int total)
{
    public string Name { get; } = name;

    public int Current { get; } = current;

    public int Total { get; } = total;
}

public class UninstallProgressData(string version, string name, bool? success, int current, int total)
    : ProgressData(name, current, total)
{
    public string Version { get; } = version;

    public bool? Success { get; } = success;
}
