using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.SetupConfiguration;
using ELREVIA.Installer.WPF.ViewModels.Wizard;

namespace ELREVIA.Installer.WPF.ViewModels.NewInstallation;

/// <summary>
/// Wizard page of a custom new installation: setup, version, channels and the add-ons to take
/// over; the add-ons are chosen on the next page.
/// </summary>
public class NewInstallationViewModel : SetupSelectionViewModel, IWizardPage
{
    private readonly INewInstallationService _newInstallationService;

    public NewInstallationViewModel(IDialogService dialogService, IDispatcher currentDispatcher, ISetupRepositoryProvider setupRepositoryProvider,
        IPackageRepositoryProvider packageRepositoryProvider, IEnumerable<IInstallationProvider> installationProviders, ISettingsProvider settingsProvider,
        IInstallationTarget installationTarget, IInstallationImportExport installationImportExport, INewInstallationService newInstallationService)
        : base(dialogService, currentDispatcher, setupRepositoryProvider, packageRepositoryProvider, installationProviders, settingsProvider, installationTarget, installationImportExport)
    {
        _newInstallationService = newInstallationService;
    }

    /// <summary>
    /// Hands the choices on to the next page through the wizard's parameter.
    /// </summary>
    public new Task<bool> ValidateAsync()
    {
        if (!CanCreate())
        {
            return Task.FromResult(false);
        }

        FillParameter();
        return Task.FromResult(true);
    }

    protected override bool CanCreate() => NewInstallationParameter != null && !HasErrors && Versions.SelectedItem?.IsSelectable == true;

    /// <summary>
    /// Installs the chosen setup with the add-ons taken over, without the add-on page.
    /// </summary>
    protected override async Task CreateAsync()
    {
        await SendPlanAsync();
        WizardHost?.Close();
    }

    protected Task SendPlanAsync()
    {
        FillParameter();
        return _newInstallationService.CreateNewInstallationPlanAsync(NewInstallationParameter);
    }

    private void FillParameter()
    {
        var parameter = NewInstallationParameter;
        parameter.InstallationType = InstallationType.Default;
        parameter.Architecture = Platforms.SelectedItem;
        parameter.Version = Versions.SelectedItem?.Inner;
        parameter.SetupChannel = _setupRepository?.Name;
        parameter.AddOnChannel = _packageRepository?.Name;
        parameter.InstallationName = SharedInstallation != null ? Name : null;
        parameter.SeparateRepositories = SeparateRepositories;
        parameter.ConfigurationFile = AddOnConfigurationFile;
        parameter.PackagesToInstall = GetPackagesToInstall().ToList();
    }
}
