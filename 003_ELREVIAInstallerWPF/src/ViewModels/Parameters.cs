/*
 * Two parameter bags handed between views: one for the metadata overview before installing, one
 * for the installation progress step.
 */
using System.Collections.Generic;

using ELREVIA.Installer.Models;

using JetBrains.Annotations;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class MetadataOverviewParameter
{
    public IEnumerable<PackageInfo> PackagesToInstall { get; set; }
    public string TargetInstallationPath { get; set; }
    public string Channel { get; set; }
    public IEnumerable<string> PackageFilePaths { get; set; }
    public bool SkipDependencyResolution { get; set; }

    public string UserEnvironmentVariablesFile { get; set; }

    public bool HideInUI { get; set; }
    public bool HideReferencesInUI { get; set; }
}

/// <summary>
/// UsedImplicitly tells JetBrains code analysis not to flag this type as unused.
/// </summary>
[UsedImplicitly]
public sealed class InstallationProgressParameter
{
    public string Channel { get; set; }
    /// <summary>
    /// Defaults to true, so the package manager is updated unless a caller sets this to false.
    /// </summary>
    public bool UpdatePackageManager { get; set; } = true;
    public List<PackageInfo> PackagesToInstall { get; set; }
    public Installation TargetInstallation { get; set; }
    public AcceptedPackageSignature[] AcceptedPackageSignatures { get; set; }

    public string UserEnvironmentVariablesFile { get; set; }
}
