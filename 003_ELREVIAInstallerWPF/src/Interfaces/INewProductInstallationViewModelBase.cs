/*
 * Shared contract for pages that create a product installation: collections of platforms, setup
 * and package channels, selectable setups and versions, and existing installations, plus a shared
 * installation. An optional add-on configuration file is chosen or cleared by two commands,
 * InstallCommand runs asynchronously, and INotifyDataErrorInfo lets the page report validation
 * errors on fields such as Name.
 */
using System.ComponentModel;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Interface for NewProductInstallationViewModelBase
/// </summary>
public interface INewProductInstallationViewModelBase : INotifyDataErrorInfo, IActivatable
{
    IViewModelCollection<Architecture> Platforms { get; }
    IViewModelCollection<ISetupRepository> SetupChannels { get; }
    IViewModelCollection<IPackageRepository> PackageChannels { get; }
    IViewModelCollection<Selectable<IProductKey>> Setups { get; }
    IViewModelCollection<Selectable<IProductId>> Versions { get; }
    IViewModelCollection<Installation> Installations { get; }
    Installation SharedInstallation { get; }

    string? AddOnConfigurationFile { get; set; }
    AsyncCommand InstallCommand { get; }
    RelayCommand SelectAddOnConfigurationCommand { get; }
    RelayCommand ClearAddOnConfigurationCommand { get; }
    string Name { get; set; }
}
