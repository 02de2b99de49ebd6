/*
 * Runs sandbox creation and copying as wizards in the "wizard" window and returns the resulting
 * directory. CreateSandboxAsync and DuplicateSandbox each pass page factories to RunWizardAsync.
 * RunWizardAsync wraps every page on the UI thread, shows the window and waits for it to close,
 * then reads the path from the parameter the pages share. Folder selection runs through the
 * dispatcher because the dialog needs the UI thread.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.WPF.Dialogs.Sandbox;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Sandbox;
using ELREVIA.Installer.WPF.ViewModels.Sandbox.CreateSandboxFromInstallation;
using ELREVIA.Installer.WPF.ViewModels.Sandbox.DuplicateSandbox;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>
/// Runs the sandbox service's long operations in wizards: select a directory, then create the
/// sandbox (after downloading its prerequisites) or copy it, then show the result.
/// </summary>
public sealed class SandBoxServiceUIWrapper : ISandBoxServiceUIWrapper
{
    private readonly INavigator _navigator;
    private readonly IDispatcher _dispatcher;
    private readonly IServiceProvider _serviceProvider;

    public SandBoxServiceUIWrapper(ISandBoxService sandBoxService, INavigator navigator, IDispatcher dispatcher, IServiceProvider serviceProvider)
    {
        SandBoxService = sandBoxService;
        _navigator = navigator;
        _dispatcher = dispatcher;
        _serviceProvider = serviceProvider;
    }

    public ISandBoxService SandBoxService { get; }

    /// <summary>
    /// Returns the directory of the new sandbox, or null when the wizard was cancelled or failed.
    /// </summary>
    public Task<string> CreateSandboxAsync(Installation installation) =>
        RunWizardAsync(installation, Resources.CreateSandbox,
            _serviceProvider.GetRequiredService<SandboxSelectDirectoryViewModel>,
            _serviceProvider.GetRequiredService<CreateSandboxDownloadPrerequisitesViewModel>,
            _serviceProvider.GetRequiredService<CreateSandboxProgressViewModel>,
            () => new CreateSandboxFinishedViewModel());

    /// <summary>
    /// Returns the directory of the copy, or null when the wizard was cancelled or failed.
    /// </summary>
    public Task<string> DuplicateSandbox(Installation sandbox) =>
        RunWizardAsync(sandbox, Resources.DuplicateSandbox,
            _serviceProvider.GetRequiredService<SandboxSelectDirectoryViewModel>,
            _serviceProvider.GetRequiredService<DuplicateSandboxProgressViewModel>,
            () => new CreateSandboxFinishedViewModel());

    /// <summary>
    /// Starts next to the installation's folder.
    /// </summary>
    public string SelectSandboxDirectory(Installation installation, string purpose = null) =>
        SelectDirectory(Path.GetDirectoryName(installation?.Info.RootDirectory?.TrimEnd('\\', '/')), purpose);

    /// <summary>
    /// Starts in the user's Documents folder; without a purpose, the product id's text becomes the
    /// dialog title.
    /// </summary>
    public string SelectSandboxDirectory(IProductId productId, string purpose = null) =>
        SelectDirectory(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), purpose ?? productId?.ToString());

    private string SelectDirectory(string initialDirectory, string title)
    {
        // Callers on worker threads go through the dispatcher, so the dialog is always created and
        // shown on the UI thread; a dismissed dialog gives null.
        return _dispatcher.Invoke(() =>
        {
            // Null title and start folder become empty strings before they reach the dialog.
            var dialog = new OpenFolderDialog { Title = title ?? string.Empty, InitialDirectory = initialDirectory ?? string.Empty };
            return dialog.ShowDialog() == true ? dialog.FolderName : null;
        });
    }

    /// <summary>
    /// Each factory runs once, while the wizard is built, and the pages keep the order given here.
    /// </summary>
    private async Task<string> RunWizardAsync(Installation installation, string title, params Func<IWizardPage>[] pages)
    {
        // Every page gets this one parameter, and its SandBoxPath is read as the result once the
        // window closes.
        var parameter = new BaseSandboxActivateParameter { Installation = installation, SandboxPurpose = title };
        // Set by the abort or cancel callback; when true the result is null even if SandBoxPath
        // already holds a path.
        var cancelled = false;
        // The page controls are WPF objects, so each one is built inside a dispatcher call rather
        // than on the calling thread.
        var wizard = new WizardInitializeParameter
        {
            Title = title,
            ActivateParameter = parameter,
            Controls = pages.Select(page => _dispatcher.Invoke(() => (IControlWrapper)new DefaultControlWrapper(new SandboxWizardPage(page())))).ToList(),
            AbortOrCancelAction = _ => cancelled = true
        };

        // Returns only after the wizard window has closed, whether it finished, failed or was
        // cancelled.
        await _navigator.ShowAndWaitForWindowAsync("wizard", wizard);
        return cancelled ? null : parameter.SandBoxPath;
    }
}
