/*
 * Offers the setups and versions of the current setup repository for the selected platform. Once
 * the lists are filled, it reselects the key and version it was preselected with. Both lists are
 * observables that map repository entries through the installation providers, drop entries no
 * provider maps, and collapse duplicates by comparer. This page creates nothing itself.
 */
using System.Reactive.Linq;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.WPF.ViewModels.SetupConfiguration;

/// <summary>
/// Choice of platform, channels, setup and version from the setup repository, preselecting the
/// product id it is activated with.
/// </summary>
public class SetupSelectionViewModel : NewProductInstallationViewModelBase
{
    private string _name;

    public SetupSelectionViewModel(IDialogService dialogService, IDispatcher currentDispatcher, ISetupRepositoryProvider setupRepositoryProvider,
        IPackageRepositoryProvider packageRepositoryProvider, IEnumerable<IInstallationProvider> installationProviders, ISettingsProvider settingsProvider,
        IInstallationTarget installationTarget, IInstallationImportExport installationImportExport)
        : base(dialogService, currentDispatcher, setupRepositoryProvider, packageRepositoryProvider, installationProviders, settingsProvider, installationTarget, installationImportExport)
    {
    }

    /// <summary>
    /// Name of the new installation, asked for when a modular setup shares an installation.
    /// </summary>
    public override string Name
    {
        get => _name;
        set
        {
            // The value is stored first, so Validate checks the new name; RefreshCommands runs
            // after validation.
            SetProperty(ref _name, value);
            Validate(nameof(Name));
            RefreshCommands();
        }
    }

    /// <summary>
    /// Base page: nothing to create, and creation is never allowed; derived pages override both.
    /// </summary>
    protected override Task CreateAsync() => Task.CompletedTask;

    protected override bool CanCreate() => false;

    protected override void SetupsInitialized()
    {
        // Without a preselected key the current selection stays. With a key that matches no item,
        // the selection is cleared.
        if (_preselectedKey != null)
        {
            Setups.SelectedItem = Setups.Items.FirstOrDefault(s => ProductKeyComparer.Instance.Equals(s.Inner, _preselectedKey));
        }
    }

    protected override void VersionsInitialized()
    {
        if (_preselectedVersion != null)
        {
            Versions.SelectedItem = Versions.Items.FirstOrDefault(v => ProductIdComparer.Instance.Equals(v.Inner, _preselectedVersion));
        }
    }

    protected override IObservable<Selectable<IProductKey>> AvailableSetups()
    {
        if (_setupRepository == null)
        {
            return Observable.Empty<Selectable<IProductKey>>();
        }

        // Only keys whose Bit equals the numeric value of the selected platform are offered.
        var platform = (int)Platforms.SelectedItem;
        return _setupRepository.EnumerateKeys()
            .Where(key => key.Bit == platform)
            .Select(key => _installationProviders.GetProductKey(key))
            .Where(key => key != null)
            .Select(key => new Selectable<IProductKey>(key))
            .Distinct(x => x.Inner, ProductKeyComparer.Instance);
    }

    /// <summary>
    /// Versions of a non-modular product that is installed already cannot be chosen.
    /// </summary>
    protected override IObservable<Selectable<IProductId>> AvailableVersions(IProductKey productKey)
    {
        if (_setupRepository == null)
        {
            return Observable.Empty<Selectable<IProductId>>();
        }

        // Modular installations are left out, so their versions stay selectable.
        var installed = Installations.Items.Where(i => !i.ProductId.IsModular).Select(i => i.ProductId).ToList();
        // SetupKey holds the generation as a string.
        var setupKey = new SetupKey { Bit = productKey.Bit, Product = productKey.ProductName, Generation = productKey.Generation.ToString() };
        // Each repository version is mapped to a product version, then a product id, then the
        // provider's default product where one is named. Entries a provider cannot map are
        // dropped. An id equal to an installed non-modular product is listed but not selectable,
        // and ids that the default step makes equal collapse into one entry.
        return _setupRepository.EnumerateVersions(setupKey)
            .Select(v => _installationProviders.GetProductVersion(productKey, v.Version.Patch, v.Version.Hotfix, v.Version.Build, v.Version.Annotation))
            .Where(version => version != null)
            .Select(version => _installationProviders.GetProductId(productKey, version))
            .Where(id => id != null)
            .Select(id => _installationProviders.GetDefaultProduct(id) ?? id)
            .Select(id => new Selectable<IProductId>(id, !installed.Exists(i => ProductIdComparer.Instance.Equals(i, id))))
            .Distinct(x => x.Inner, ProductIdComparer.Instance);
    }
}
