using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Interface for <see cref="InstallationsViewModel"/>
/// </summary>
public interface IInstallationsViewModel : IActivatable
{
    /// <summary>
    /// Gets the list of found installations.
    /// </summary>
    public IViewModelCollection<IInstallationCardViewModel> Installations { get; }

    /// <summary>
    /// Gets the list of filtered installations.
    /// </summary>
    public IViewModelCollection<IInstallationCardViewModel> FilteredInstallations { get; }
}
