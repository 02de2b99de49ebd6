/*
 * Defines the installation detail page contract: setup and add-on channels, installed, available
 * and update add-on collections, the installation and installer version, and commands for
 * browsing, searching, update checks and configuration import or export. Its methods work on lists
 * of PackageInfo: installing them, resolving add-ons that reference them, refreshing the installed
 * and available collections, verifying dependencies and recreating repository locations.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Interface for <see cref="InstallationDetailViewModel"/>
/// </summary>
public interface IInstallationDetailViewModel : IActivatable
{
    IViewModelCollection<ISetupRepository> SetupChannels { get; }
    IViewModelCollection<IPackageRepository> AddOnChannels { get; }
    AddOnCollection InstalledAddOns { get; }
    AddOnCollection AvailableAddOns { get; }
    AddOnCollection AvailableUpdates { get; }
    Installation Installation { get; }
    SemanticVersion InstallerVersion { get; }
    ICommand BrowseCommand { get; }
    ICommand InstallAddOnFromFileCommand { get; }
    ICommand ExportInstallationConfigurationCommand { get; }
    ICommand ImportAddOnConfigurationCommand { get; }
    ICommand SearchCommand { get; }
    ICommand CheckForUpdatesCommand { get; }

    Task InstallPackagesAsync(List<PackageInfo> packages);

    /// <summary>
    /// Hands back an ObservableTask for the resolution rather than awaiting it.
    /// </summary>
    ObservableTask GetResolvingReferencingAddOnsTask(List<PackageInfo> packages);

    void UpdateInstalledAddOns();

    void UpdateAvailableAddOns(List<PackageInfo> packages);

    /// <summary>
    /// Reports the outcome as a bool plus a list of message strings; the token lets callers cancel
    /// the check.
    /// </summary>
    Task<(bool result, List<string> exceptions)> VerifyDependenciesAsyncSilent(List<PackageInfo> packages, CancellationToken cancellationToken);

    void ResetUpdateCheck();

    bool RecreateRepositoryLocations(List<PackageInfo> packages);
}
