/*
 * Shows the result text passed in on activation and closes the wizard dialog, telling the
 * navigator whether that text equals the localized success string. ActivateAsync stores a string
 * parameter, ignores any other kind, and asks the shell service to bring the current process
 * forward. The close command then passes Succeeded to the navigator. Standby does nothing.
 */
using CommunityToolkit.Mvvm.Input;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Diagnostics;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class InstallationCompletedViewModel : AbstractInstallationCompletedViewModel
{
    private string _installationResult = "";

    public string InstallationResult
    {
        get => _installationResult;
        private set => SetProperty(ref _installationResult, value);
    }

    /// <summary>
    /// Success depends on exact string equality with the localized resource, so any other text
    /// counts as failure, including the empty default.
    /// </summary>
    public bool Succeeded => InstallationResult == Resources.InstallationWizardSucceded;

    public override IInstallationWizardMainViewModel? MainModel { get; set; }

    public ICommand CloseDialogCommand { get; }
    private readonly IShellService _shellService;

    public InstallationCompletedViewModel(INavigator navigator, IShellService shellService)
    {
        _shellService = shellService;
        CloseDialogCommand = new RelayCommand(() => navigator.CloseDialog("installation-wizard-main", Succeeded));
    }

    public override Task ActivateAsync(object? parameter)
    {
        if (parameter is string result)
        {
            InstallationResult = result;
        }
        Process process = Process.GetCurrentProcess();
        _shellService.BringToFront(process);

        return Task.CompletedTask;
    }

    public override void Standby()
    {
    }
}
