/*
 * Immutable install progress report. It holds either a progress type with its data entries, or an
 * exception reported under the exception log-item type.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace TorlaRix.PackageEngine;

public sealed class PackageInstallProgress : IPackageInstallProgress
{
    public PackageInstallProgressType ProgressType { get; }

    public ProgressData[] ProgressData { get; }

    public Exception Error { get; }

    public PackageInstallProgress(
        PackageInstallProgressType progressType,
        params ProgressData[] data)
    {
        this.ProgressType = progressType;
        this.ProgressData = data;
    }

    public PackageInstallProgress(Exception error)
    {
        this.ProgressType = PackageInstallProgressType.LogItemExeption;
        // The empty array keeps ProgressData non-null for error reports.
        this.ProgressData = [];
        this.Error = error;
    }
}
