/*
 * Lets the user pick an express, custom or sandbox installation on the first wizard page. Execute
 * must run first, because it keeps the host and parameter that ValidateAsync later uses. On
 * validation a sandbox choice closes the wizard and opens its own dialog. The other choices
 * replace the wizard's following pages with the express or the custom set.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Dialogs;
using ELREVIA.Installer.WPF.Dialogs.NewInstallation;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Wizard;

namespace ELREVIA.Installer.WPF.ViewModels.NewInstallation;

/// <summary>
/// First page of the new installation wizard: express or custom installation, or a sandbox.
/// The pages of the chosen way are added to the wizard when leaving this page.
/// </summary>
public sealed class SelectInstallationTypeViewModel : ViewModelBase, IWizardPage
{
    private readonly IDispatcher _dispatcher;
    private readonly INavigator _navigator;
    private IWizardHost _host;
    private NewInstallationParameter _parameter;
    /// <summary>
    /// Built once on the first validation and then reused, so RemovePage can find the same
    /// instances again.
    /// </summary>
    private IControlWrapper[] _expressPages;
    private IControlWrapper[] _customPages;
    private bool _isExpress = true;
    private bool _isCustom;
    private bool _isSandbox;

    public SelectInstallationTypeViewModel(IDispatcher dispatcher, INavigator navigator)
    {
        _dispatcher = dispatcher;
        _navigator = navigator;
    }

    public bool IsSandboxEnabled => AppServices.IsSandboxEnabled;

    public bool IsExpress
    {
        get => _isExpress;
        set => SetProperty(ref _isExpress, value);
    }

    public bool IsCustom
    {
        get => _isCustom;
        set => SetProperty(ref _isCustom, value);
    }

    public bool IsSandbox
    {
        get => _isSandbox;
        set => SetProperty(ref _isSandbox, value);
    }

    public Task Execute(object parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        _host = host;
        _parameter = parameter as NewInstallationParameter;
        host.SetButtonText(Resources.Next);
        host.EnableNext();
        return Task.CompletedTask;
    }

    public Task Standby() => Task.CompletedTask;

    public Task<bool> ValidateAsync()
    {
        // Returning false keeps the wizard from advancing; the dialog is started on the thread
        // pool without waiting for it.
        if (IsSandbox && IsSandboxEnabled)
        {
            // A sandbox is created by its own dialog.
            _host.Close();
            Task.Run(() => _navigator.ShowDialogAsync("create-sandbox", Resources.CreateCleanSandboxFromSetup));
            return Task.FromResult(false);
        }

        if (_parameter != null)
        {
            _parameter.InstallationType = InstallationType.Default;
        }

        // WPF controls have to be created on the dispatcher thread.
        _expressPages ??= _dispatcher.Invoke(() => new IControlWrapper[] { new DefaultControlWrapper(new NewInstallationExpressPage()) });
        _customPages ??= _dispatcher.Invoke(() => new IControlWrapper[] { new DefaultControlWrapper(new NewInstallationPage()), new DefaultControlWrapper(new AddOnSelectionDialog()) });
        // Both sets are removed first, so going back and choosing again never leaves the other
        // way's pages behind or adds a page twice.
        foreach (var page in _expressPages.Concat(_customPages))
        {
            _host.RemovePage(page);
        }

        // Only IsCustom is checked, so any other choice gets the express page.
        foreach (var page in IsCustom ? _customPages : _expressPages)
        {
            _host.AddPage(page);
        }

        return Task.FromResult(true);
    }
}
