/*
 * Wizard page that downloads the sandbox prerequisites into the chosen sandbox path and then
 * fetches the gateway setup artifact into the same path, after which it moves the wizard forward.
 * Both downloads use the setup channel from the current settings, and the gateway version comes
 * from the installation held in the shared BaseSandboxActivateParameter. While it runs,
 * Description shows the current step label, which arrives through a SandBoxProgress event. If the
 * parameter is of another type, nothing is downloaded and the page stays with Back and Next
 * disabled.
 */
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox.CreateSandboxFromInstallation;

/// <summary>/
/// Starts the download of the prerequisites
/// </summary>
public class CreateSandboxDownloadPrerequisitesViewModel : ViewModelBase, IWizardPage
{
    private readonly ISandBoxService _sandBoxService;
    private readonly ISettingsProvider _settingsProvider;
    private readonly ISetupRepositoryProvider _setupRepositoryProvider;
    private string? _description;

    public string? Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    public CreateSandboxDownloadPrerequisitesViewModel(ISandBoxService sandBoxService, ISettingsProvider settingsProvider, ISetupRepositoryProvider setupRepositoryProvider)
    {
        _sandBoxService = sandBoxService;
        _settingsProvider = settingsProvider;
        _setupRepositoryProvider = setupRepositoryProvider;
    }

    public async Task Execute(object? parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        // Back and Next are disabled before any work starts, so the page is left only through the
        // forward navigation at the end.
        host.DisableBack();
        host.DisableNext();

        if (parameter is BaseSandboxActivateParameter baseSandboxActivateParameter)
        {
            // Cancellation is checked before each download step; returning here skips navigation
            // and leaves both buttons disabled.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var progress = new SandBoxProgress();

            progress.ProgressChanged += ProgressOnProgressChanged;
            
            // The report carries zero counts and only a text, so it works as a step label that the
            // handler copies into Description.
            progress.Report(new SandBoxProgressInfo(0, 0, Resources.DownloadingPrerequisites, false));
            // The sandbox path is taken as non-null here because an earlier wizard page is
            // expected to have set it on the shared parameter.
            await _sandBoxService.DownloadPrerequisitesForSandboxAsync(baseSandboxActivateParameter.SandBoxPath!,
                _settingsProvider.GetSettings().SetupChannel);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            
            progress.Report(new SandBoxProgressInfo(0, 0, Resources.DownloadingGatewaySetup, false));

            var setupDownloader = new SetupDownloader();
            // The repository provider is indexed by the channel name, so the gateway setup comes
            // from the same channel as the prerequisites.
            var setupRepository = _setupRepositoryProvider[_settingsProvider.GetSettings().SetupChannel];
            // The artifact version is the installation's composite product version, so the
            // downloaded gateway setup matches the installed product.
            await setupDownloader.DownloadSetupArtifact(_setupRepositoryProvider, setupRepository, 
                "ELREVIA Gateway", baseSandboxActivateParameter.Installation.Info.ProductId.GetCompositeVersion(), baseSandboxActivateParameter.SandBoxPath);

            // The handler is detached before leaving so that later reports from this progress
            // object no longer update the page.
            progress.ProgressChanged -= ProgressOnProgressChanged;

            await host.Navigate(NavigationDirection.Forward);
        }
    }

    public Task Standby()
    {
        return Task.CompletedTask;
    }

    public Task<bool> ValidateAsync()
    {
        return Task.FromResult(true);
    }

    private void ProgressOnProgressChanged(object? sender, SandBoxProgressInfo e)
    {
        Description = e.Description;
    }
}
