using System;

namespace TorlaRix.PackageEngine;

/// <summary>
/// A progress report of a package uninstallation.
/// </summary>
public interface IPackageUninstallProgress
{
    UninstallProgressData ProgressData { get; }

    Exception Error { get; }
}
