/*
 * Supplies the About screen: on activation it reads installer version data from the registry
 * service and publishes product and version strings, and its two commands open the licenses folder
 * in Explorer or show the credits dialog through the navigator. The licenses path is fixed at
 * construction, relative to the directory of the assembly that holds this view model.
 */
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.WPF.ViewModels;
public sealed class AboutViewModel : ViewModelBase, IActivatable
{
    private readonly IShellService _shellService;
    private readonly IDialogService _dialogService;
    private readonly IRegistryService _registryService;
    private readonly INavigator _navigator;
    private readonly string _licensesFilePath;

    public string ProductString { get; private set; }

    public string VersionString { get; private set; }

    public AsyncCommand ShowLicensesCommand { get; }

    public AsyncCommand ShowCreditsCommand { get; }

    public AboutViewModel(IShellService shellService, IDialogService dialogService, IRegistryService registryService,
        INavigator navigator)
    {
        _shellService = shellService;
        _dialogService = dialogService;
        _registryService = registryService;
        _navigator = navigator;
        ShowLicensesCommand = new AsyncCommand(OpenLicenseFolder);
        ShowCreditsCommand = new AsyncCommand(ShowCreditsDialog);
        var assemblyLocation = GetType().Assembly.Location;
        // Only the directory part of this path is used later, to test for and open the folder; the
        // JSON file itself is never read here.
        _licensesFilePath = Path.Combine(Path.GetDirectoryName(assemblyLocation)!, "licenses",
            "FOSSInformation.json");
    }

    public Task ActivateAsync(object parameter)
    {
        //Get installer data
        var installData = _registryService.GetInstallerVersion();
	    // Without registry data the strings stay unset and no change notification is raised.
	    if (installData == null)
	    {
		    return Task.CompletedTask;
	    }

        (SetupKey key, SetupVersion version) = (installData.Key, installData.Version);
        // The application's "AppName" resource wins over the key's product name, and " (64 bit)"
        // is appended only when Bit is 64.
        var productString = $"{Application.Current?.Resources?["AppName"] ?? key.Product}{(key.Bit == 64 ? " (64 bit)" : "")}";

        // E.g. generation 5, patch 2, hotfix 1, build 300 and annotation "beta" give "5.2.1 (Build
        // 300) beta"; a zero build or blank annotation is left out.
        var versionString = $"{key.Generation}.{version.Patch}.{version.Hotfix}";


        if (version.Build > 0)
        {
            versionString += $" (Build {version.Build})";
        }
        if (!string.IsNullOrWhiteSpace(version.Annotation))
        {
            versionString += $" {version.Annotation}";
        }

        ProductString = productString;
        VersionString = versionString;
        // The private setters raise no notification, so both changes are announced by hand after
        // assignment.
        OnPropertyChanged(nameof(ProductString));
        OnPropertyChanged(nameof(VersionString));

        return Task.CompletedTask;
    }

    public void Standby()
    {
    }

    private async Task OpenLicenseFolder()
    {

        if (Directory.Exists(Path.GetDirectoryName(_licensesFilePath)))
        {
            // Explorer is started with the folder path as its argument, through the shell service
            // rather than directly.
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo("explorer.exe", Path.GetDirectoryName(_licensesFilePath))
            };
            _shellService.RunProcess(process);
        }
        else
        {
            // The warning dialog is shown from a thread-pool task and awaited, so the command
            // completes after the dialog call returns.
            await Task.Run(() =>
            {
                _dialogService.ShowMessage(Resources.FOSSNotFound, Resources.Error, false, false, MessageBoxImage.Warning);
            });
        }
    }

    private async Task ShowCreditsDialog()
    {
        await _navigator.ShowDialogAsync("credits", Resources.Credits, null);
    }
}
