/*
 * Express variant of the new installation page. It preselects a setup and a version when nothing
 * was preselected and labels the wizard button as install. On validation it sends the installation
 * plan at once instead of only filling the parameter.
 */
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Wizard;

namespace ELREVIA.Installer.WPF.ViewModels.NewInstallation;

/// <summary>
/// Last page of the express installation: the newest setup and version are preselected and
/// finishing the page installs them.
/// </summary>
public sealed class NewInstallationExpressViewModel : NewInstallationViewModel, IWizardPage
{
    public NewInstallationExpressViewModel(IDialogService dialogService, IDispatcher currentDispatcher, ISetupRepositoryProvider setupRepositoryProvider,
        IPackageRepositoryProvider packageRepositoryProvider, IEnumerable<IInstallationProvider> installationProviders, ISettingsProvider settingsProvider,
        IInstallationTarget installationTarget, IInstallationImportExport installationImportExport, INewInstallationService newInstallationService)
        : base(dialogService, currentDispatcher, setupRepositoryProvider, packageRepositoryProvider, installationProviders, settingsProvider,
            installationTarget, installationImportExport, newInstallationService)
    {
    }

    /// <summary>
    /// Hides the base method; because the class lists IWizardPage again, calls made through that
    /// interface reach this version.
    /// </summary>
    public new async Task Execute(object parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        await base.Execute(parameter, cancellationToken, host);
        host.SetButtonText(Resources.Install);
    }

    /// <summary>
    /// The wizard closes itself after this last page.
    /// </summary>
    public new async Task<bool> ValidateAsync()
    {
        if (!CanCreate())
        {
            return false;
        }

        await SendPlanAsync();
        return true;
    }

    protected override void SetupsInitialized()
    {
        base.SetupsInitialized();
        // Runs after the base has matched any preselected key; with no key or no match, the first
        // selectable setup is taken.
        Setups.SelectedItem ??= Setups.Items.FirstOrDefault(s => s.IsSelectable);
    }

    protected override void VersionsInitialized()
    {
        base.VersionsInitialized();
        // Same rule for versions: a version that is not installed yet is taken when nothing
        // matched.
        Versions.SelectedItem ??= Versions.Items.FirstOrDefault(v => v.IsSelectable);
    }
}
