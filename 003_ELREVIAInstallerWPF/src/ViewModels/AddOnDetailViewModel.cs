using ELREVIA.Installer.Models;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// One add-on row of the installation detail lists (installed, browse, updates).
/// </summary>
public sealed class AddOnDetailViewModel : ViewModelBase
{
    private bool _isSelected;

    /// <param name="addOn">The add-on; null marks an entry that could not be read.</param>
    /// <param name="installedVersion">The installed version when the row offers an update.</param>
    public AddOnDetailViewModel(AddOn addOn, SemanticVersion installedVersion = null)
    {
        AddOn = addOn;
        InstalledVersion = installedVersion;
    }

    public AddOn AddOn { get; }

    public PackageKey Key => AddOn?.Package.Key;

    public SemanticVersion InitialVersion => AddOn?.Package.Version;

    public SemanticVersion InstalledVersion { get; }

    public string Name => AddOn?.Name ?? Key?.DisplayId();

    public string Description => AddOn?.Description;

    public string Vendor => AddOn?.Vendor;

    public bool IsValidAddOn => AddOn?.Package?.Key != null && AddOn.Package.Version != null;

    public bool CanSelectAddOn => IsValidAddOn;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value && CanSelectAddOn);
    }

    public PackageInfo ToPackageInfo() => new(AddOn);
}
