using System;

namespace TorlaRix.PackageEngine;

/// <summary>
/// A progress report of a package installation.
/// </summary>
public interface IPackageInstallProgress
{
    PackageInstallProgressType ProgressType { get; }

    ProgressData[] ProgressData { get; }

    Exception Error { get; }
}
