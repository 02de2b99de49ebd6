/*
 * Backs the menu of one installation card. Each menu action is a command, and each button has a
 * visibility flag that combines the customization table of enabled buttons with the state of the
 * installation. Most actions build an InstallerPlan through InstallerPlanFactory and send it as an
 * InstallerPlanMessage. The message's callback sends RefreshInstallationsMessage so the
 * installation list reloads. Repair is the longest path: choose one or all installations of the
 * product, fill in add-on references, resolve dependencies on the add-on channel to find missing
 * packages, let the user confirm, then plan a repair of the remaining add-ons. Freeze toggling
 * clears or restores the channels and writes the installation's settings back through the settings
 * provider.
 */
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF;
using ELREVIA.Installer.WPF.Dialogs.SetupConfigurationFile;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.InstallationCard;
using ELREVIA.Installer.WPF.ViewModels.Parameters;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository;
using Deployment.Repository.Setup;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Controls;
using INavigator = ELREVIA.Installer.WPF.Services.INavigator;

namespace ELREVIA.Installer.WPF.ViewModels.InstallationCard;

/// <summary>
/// Each instance is bound to the installation given to its constructor. The commands still take an
/// installation argument, and most handlers act on that argument.
/// </summary>
public class InstallationCardMenuViewModel : ViewModelBase, IActivatable
{
    private readonly IInstallationTarget _installationTarget;
    private readonly IDialogService _dialogService;
    private readonly ISettingsProvider _settingsProvider;
    private readonly IPackageDBContext _packageDbContext;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly IEnumerable<IInstallationProvider> _installationProviders;
    private readonly IServiceConfiguration _serviceConfiguration;
    private readonly IPackageUtilsService _packageUtilsService;
    private readonly IMessenger _messenger;
    private readonly IShellService _shellService;
    private readonly INavigator _navigator;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// The card's own installation. The visibility properties, FreezeButtonText, the comparison
    /// dialog and the config-file wizard read this field rather than a command argument.
    /// </summary>
    private readonly Models.Installation _installation;

    /// <summary>
    /// The concrete AsyncCommand instances are held here, and only the IAsyncCommand interface is
    /// exposed through the properties below.
    /// </summary>
    private readonly AsyncCommand<Models.Installation> _repairCommand;
    private readonly AsyncCommand<Models.Installation> _uninstallCommand;
    private readonly AsyncCommand<Models.Installation> _createDesktopShortcutCommand;
    private readonly AsyncCommand<Models.Installation> _setControlServiceCommand;
    private readonly AsyncCommand<Models.Installation> _setGatewayServiceCommand;
    private readonly AsyncCommand<Models.Installation> _startHmiCommand;
    private readonly AsyncCommand<Models.Installation> _freezeCommand;
    private readonly AsyncCommand<Models.Installation> _browseFilesCommand;
    private readonly AsyncCommand<Models.Installation> _downloadPackagesCommand;
    private readonly AsyncCommand<Models.Installation> _compareInstallationCommand;

    public IAsyncCommand<Models.Installation> RepairCommand => _repairCommand;
    public IAsyncCommand<Models.Installation> UninstallCommand => _uninstallCommand;
    public IAsyncCommand<Models.Installation> CreateDesktopShortcutCommand => _createDesktopShortcutCommand;
    public IAsyncCommand<Models.Installation> SetControlServiceCommand => _setControlServiceCommand;
    public IAsyncCommand<Models.Installation> SetGatewayServiceCommand => _setGatewayServiceCommand;
    public IAsyncCommand<Models.Installation> StartHmiCommand => _startHmiCommand;
    public IAsyncCommand<Models.Installation> FreezeCommand => _freezeCommand;
    public IAsyncCommand<Models.Installation> BrowseFilesCommand => _browseFilesCommand;
    public IAsyncCommand<Models.Installation> DownloadPackagesCommand => _downloadPackagesCommand;
    public IAsyncCommand<Models.Installation> CompareInstallationCommand => _compareInstallationCommand;

    public IAsyncCommand CreateInstallationConfigFileCommand { get; }

    /// <summary>
    /// Repair is shown when customization enables it, the installation is not a sandbox, and
    /// CanRepair passes, meaning there is a setup id or more than one additional folder.
    /// </summary>
    public bool RepairButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.Repair] 
                                          && _installation.Info is not ISandboxInstallationInfo 
                                          && CanRepair(_installation);

    public bool UninstallButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.Uninstall];

    public bool BrowseLocalFilesButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.BrowseLocalFiles];

    /// <summary>
    /// Only modular products offer toggling. Non-modular ones are forced frozen in the constructor,
    /// and ToggleFreezeInstallation keeps them frozen.
    /// </summary>
    public bool FreezeButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.Freeze] 
                                          && !_installation.IsCorrupt && _installation.ProductId.IsModular;

    public bool DownloadPackagesButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.DownloadPackages] 
                                                    && !_installation.IsCorrupt;

    /// <summary>
    /// These flags call the command's CanExecute with the card's installation, so they follow the
    /// predicates passed at construction, such as CanExecuteControlService.
    /// </summary>
    public bool StartHmiButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.StartHmi]
                                            && StartHmiCommand.CanExecute(_installation) && !_installation.IsCorrupt;

    public bool CreateDesktopShortcutButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.CreateDesktopShortcut] 
                                                         && CreateDesktopShortcutCommand.CanExecute(_installation) && !_installation.IsCorrupt;

    public bool SetControlServiceButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.SetControlService] 
                                                     && SetControlServiceCommand.CanExecute(_installation) && !_installation.IsCorrupt;

    public bool SetGatewayServiceButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.SetGatewayService] 
                                                     && SetGatewayServiceCommand.CanExecute(_installation) && !_installation.IsCorrupt;

    public bool CompareInstallationsButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.CompareInstallations];

    public bool CreateSetupConfigFileButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.CreateSetupConfigFile];

    /// <summary>
    /// ToggleFreezeInstallation raises PropertyChanged for this property after it flips the flag,
    /// so the label follows the stored state.
    /// </summary>
    public string FreezeButtonText => _installation.Settings.IsFrozen ? Resources.Unfreeze : Resources.Freeze;

    public InstallationCardMenuViewModel(IInstallationTarget installationTarget,
        IDialogService dialogService,
        ISettingsProvider settingsProvider,
        IPackageDBContext packageDbContext,
        IPackageRepositoryProvider packageRepositoryProvider,
        Models.Installation installation,
        IEnumerable<IInstallationProvider> installationProviders,
        IServiceConfiguration serviceConfiguration,
        IShellService shellService,
        IPackageUtilsService packageUtilsService,
        IMessenger messenger,
        INavigator navigator,
        IDispatcher dispatcher)
    {
        _installation = installation;
        _installationTarget = installationTarget;
        _dialogService = dialogService;
        _settingsProvider = settingsProvider;
        _packageDbContext = packageDbContext;
        _packageRepositoryProvider = packageRepositoryProvider;
        _installationProviders = installationProviders;
        _serviceConfiguration = serviceConfiguration;
        _packageUtilsService = packageUtilsService;
        _messenger = messenger;
        _shellService = shellService;
        _navigator = navigator;
        _dispatcher = dispatcher;

        // Elrevia installations can be unfrozen from the beginning. Therefore we need to freeze it initially if it is not frozen
        if (!installation.ProductId.IsModular && !installation.Settings.IsFrozen)
            ToggleFreezeInstallation(installation);

        // Uninstall and repair can always execute, forward exceptions to the messenger and are
        // marked as requiring elevation.
        _uninstallCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => Uninstall(inst)),
            _ => true, e => _messenger.Send(e))
        {
            RequiresElevation = true
        };

        _repairCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => RepairAsync(inst)),
                _ => true, e => _messenger.Send(e))
        {
            RequiresElevation = true
        };

        // Each handler is wrapped in Task.Run, so synchronous work such as shortcut creation or
        // plan dispatch runs on the thread pool rather than the calling thread.
        _createDesktopShortcutCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => CreateDesktopShortcut(inst)));
        _setControlServiceCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => SetControlService(inst)), CanExecuteControlService);
        _setGatewayServiceCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => SetGatewayService(inst)), CanExecuteGatewayService);
        // The predicate checks the installation captured from the constructor, not the command
        // argument.
        _startHmiCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => StartHmi(inst)), _ => _installationTarget.CanStartHmi(installation));
        _freezeCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => ToggleFreezeInstallation(inst)));
        _browseFilesCommand = new AsyncCommand<Models.Installation>(inst => Task.Run(() => BrowseFiles(inst)));
        // These handlers already return tasks, so they are passed in directly without Task.Run.
        _downloadPackagesCommand = new AsyncCommand<Models.Installation>(DownloadPackagesAsync);
        _compareInstallationCommand = new AsyncCommand<Models.Installation>(CompareInstallations);
        CreateInstallationConfigFileCommand = new AsyncCommand(OpenInstallationConfigSetup);
    }

    /// <summary>
    /// Opens the comparison dialog for the card's installation. The command argument is not read.
    /// </summary>
    private async Task CompareInstallations(Models.Installation arg)
    {
        await _navigator.ShowDialogAsync("installation-compare", Resources.CompareInstallations, _installation);
    }

    #region IActivatable Support

    /// <summary>
    /// No work is needed on activation; all commands are created in the constructor.
    /// </summary>
    public Task ActivateAsync(object parameter)
    {
        return Task.CompletedTask;
    }

    public void Standby()
    {
        // Do nothing
    }

    #endregion

    #region Methods

    /// <summary>
    /// The plan's callback ignores the result flag and always requests a refresh of the
    /// installation list.
    /// </summary>
    private void Uninstall(Models.Installation installation)
    {
        InstallerPlan uninstallerPlan = InstallerPlanFactory.Uninstall(installation);

        _messenger.Send(new Messages.InstallerPlanMessage(uninstallerPlan, _ =>
        {
            _messenger.Send(new RefreshInstallationsMessage());
        }));
    }

    /// <summary>
    /// Explorer is started only if the installation folder still exists; otherwise the command does
    /// nothing.
    /// </summary>
    private void BrowseFiles(Models.Installation installation)
    {
        if (Directory.Exists(installation.Info.Location))
        {
            _shellService.StartProcess(new Process { StartInfo = new ProcessStartInfo("explorer.exe", installation.Info.Location) });
        }
    }

    /// <summary>
    /// Any null in the chain gives false. Example: no setup id and two additional folders gives 2
    /// &gt; 1, so true; one folder gives false; a null count compares as false.
    /// </summary>
    private bool CanRepair(Models.Installation installation)
    {
        if (installation?.ProductId?.GetSetupId(out ArtifactId<SetupKey, SetupVersion> _) == true)
        {
            return true;
        }
        return installation?.Info?.GetAdditionalFolders()?.Count() > 1;
    }

    private async Task RepairAsync(Models.Installation installation)
    {
        // The command's predicate accepts any argument, so the repair conditions are checked again
        // here.
        if (!CanRepair(installation))
        {
            // Abort repair if faulty data was passed to the method
            return;
        }

        // Local installations with an equal product id are the candidates when the user chooses to
        // repair all.
        Models.Installation[] sharedInstallations = _installationTarget.GetLocalInstallations().Where(i =>
            i.ProductId.Equals(installation.ProductId)).ToArray();

        bool repairAllInstallations = false;

        // The choice is offered only when a setup id exists and at least one other installation
        // shares the product. The id's key and version fill in the "all" text.
        if (installation.ProductId.GetSetupId(out ArtifactId<SetupKey, SetupVersion> id) && sharedInstallations.Length > 1)
        {
            KeyValuePair<string, string>[] choices = [
                new KeyValuePair<string, string>("single", Resources.ChoiceInfo_Repair_Single),
                new KeyValuePair<string, string>("all", string.Format(Resources.ChoiceInfo_Repair_All_0_1, id.Key, id.Version).Trim())
            ];

            var answer = await _dialogService.GetChoiceAsync(choices, Resources.Choice_Repair_Title, Resources.Choice_Repair_InfoText);
            // A null answer means the dialog was dismissed, so the repair is cancelled.
            if (answer is null)
            {
                return;
            }

            repairAllInstallations = answer == "all";
        }

        Models.Installation[] installationsToRepair = repairAllInstallations ? sharedInstallations : new[] { installation };

        // Only references that are still null are filled. This happens on the original add-ons
        // before they are copied into the repair installations.
        foreach (Models.Installation inst in installationsToRepair)
        {
            AddReferencesToAddOns(inst);
        }
        // False means the user declined the missing-package notice, so no plan is sent.
        var (confirmed, repairInfos) = await CheckPackageAvailabilityForInstallationsAsync(installationsToRepair);
        if (!confirmed)
        {
            return;
        }

        List<Models.Installation> repairInstallations = new List<Models.Installation>();
        foreach (Models.Installation inst in installationsToRepair)
        {
            // Each repair info was built from this same array, so a match by
            // AdditionalRootDirectory is found for every installation.
            var matchingInstallationRepairInfo = repairInfos.First(x =>
                x.Installation.Info.AdditionalRootDirectory == inst.Info.AdditionalRootDirectory);
            // Keeps add-ons that are neither missing from the channel nor marked NoInstall.
            // Example: with 5 add-ons, 1 missing and 1 NoInstall, 3 are repaired.
            var addOns = inst.AddOns.Where(x =>
                !matchingInstallationRepairInfo.MissingPackages.Exists(missing => PackageExtensions.PackageIdEquals(missing, x.Package)) &&
                !_settingsProvider.GetConfig().NoInstall(x.Package.Key.Id, null));
            // A new Installation shares Info and Settings but gets the filtered add-on list, so
            // the AddOns list of the original is not replaced.
            var installationToRepair = new Models.Installation(inst.Info)
            {
                AddOns = addOns.ToList(),
                Settings = inst.Settings
            };
            repairInstallations.Add(installationToRepair);
        }

        InstallerPlan installerPlan = InstallerPlanFactory.Repair(repairInstallations, true, true);

        // As with uninstall, the callback refreshes the list whatever the result flag is.
        _messenger.Send(new Messages.InstallerPlanMessage(installerPlan, _ =>
        {
            _messenger.Send(new RefreshInstallationsMessage());
        }));
    }

    /// <summary>
    /// Leaves add-ons that already have references alone, so calling it again does not query the
    /// package database again.
    /// </summary>
    private void AddReferencesToAddOns(Models.Installation installation)
    {
        if (installation.AddOns == null || installation.AddOns.Count == 0)
            return;

        foreach (Models.AddOn addOn in installation.AddOns)
        {
            if (addOn.References == null)
            {
                addOn.References = _packageDbContext.GetReferencedAddOns(installation, addOn.LocalKey);
            }
        }
    }

    /// <summary>
    /// Returns the user's confirmation together with one info per installation. When nothing is
    /// missing, it returns true without showing a dialog.
    /// </summary>
    private async Task<(bool, List<InstallationRepairInformation>)>
        CheckPackageAvailabilityForInstallationsAsync(Models.Installation[] installations)
    {
        var installationRepairs = installations.Select(installation => new InstallationRepairInformation(installation))
            .ToList();

        foreach (InstallationRepairInformation info in installationRepairs)
        {
            // Packages marked NoInstall are left out of resolution, so they are never reported as
            // missing.
            var resolvedPackageDependencies = info.InstalledPackages.Where(x =>
                !_settingsProvider.GetConfig().NoInstall(x.Key.Id, null))
                .ToList();
            // Resolution runs against the repository for this installation's add-on channel. The
            // Status check below reads the entries of this list after the call.
            await _packageRepositoryProvider.ResolveAllDependenciesAsync(_packageRepositoryProvider[info.Installation.Settings.AddOnChannel],
                null, resolvedPackageDependencies, null, null, CancellationToken.None, false);

            // A package counts as missing only if its availability is None and its key matches an
            // installed package. Other resolved entries are never reported.
            info.MissingPackages = resolvedPackageDependencies.Where(x => x.Status.Availability == PackageAvailability.None && info.InstalledPackages.Exists(packageInfo => PackageExtensions.PackageKeyEquals(packageInfo.Key, x.Key))).ToList();
        }

        // If there are no missing packages abort.
        if (!installationRepairs.Exists(x => x.MissingPackages.Any()))
        {
            return (true, installationRepairs);
        }

        // Only installations with missing packages get report text, which is built below.
        var missingPackageReport = MissingPackagesMessages(installationRepairs);

        var confirmed = await _dialogService.MultipleInstallationsPackageMissingListConfirmation(
            $"{Resources.FollowingPackagesCouldNotBeFound}\r\n" +
            $"{Resources.PleaseTakeNoteAndInstallThemManually}",
            missingPackageReport);

        return (confirmed, installationRepairs);
    }

    /// <summary>
    /// Builds one block of text per installation with missing packages, one line per visible
    /// package such as "Name, Version 2.1". The builder is cleared after each installation. An
    /// installation whose missing packages are all hidden still gets an entry, with empty text.
    /// </summary>
    private Dictionary<Models.Installation, string> MissingPackagesMessages(List<InstallationRepairInformation> repairInfos)
    {
        var keyValues = new Dictionary<Models.Installation, string>();
        var stringBuilder = new StringBuilder();

        foreach (var repairInfo in repairInfos.Where(x => x.MissingPackages.Any()))
        {
            foreach (var package in repairInfo.MissingPackages.Where(x => !x.HideInUI && !_settingsProvider.GetConfig().HideInUI(x.Key.Id, null)))
            {
                stringBuilder.AppendLine($"{package.Name}, {Resources.Version} {package.Version}");
            }

            keyValues.Add(repairInfo.Installation, stringBuilder.ToString());
            stringBuilder.Clear();
        }

        return keyValues;
    }

    /// <summary>
    /// The shortcut is written to Desktop\&lt;KeyString&gt; &lt;InstallationName&gt;.lnk. With save
    /// set to false, the link is configured but not written.
    /// </summary>
    public void CreateDesktopShortcut(Models.Installation installation, bool save = true)
    {
        string shortcutPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) +
                              $"\\{installation.Info.ProductId.KeyString} {installation.InstallationName}.lnk";
        string execPath = installation.Info.ExecutablePath();
        // Arguments are built in two passes: first the target creates them, then the installation
        // providers extend that result.
        string arguments = _installationTarget.CreateStartArguments(installation, null, null, null);
        arguments = _installationProviders.CreateStartArguments(installation.Info, null, null, arguments);
        using ShellLink shortcut = new ShellLink();
        shortcut.SetTarget(execPath);
        shortcut.SetArguments(arguments);
        // Directory is null for a path with no parent, and then no working directory is set.
        shortcut.SetWorkingDirectory(new FileInfo(execPath).Directory?.FullName);
        if (save)
        {
            shortcut.Save(shortcutPath);
        }
    }

    /// <summary>
    /// The plan's callback gets a success flag. True shows the success notice and refreshes the
    /// list; false shows only the permission notice.
    /// </summary>
    private void SetControlService(Models.Installation installation)
    {
        var setControlWinServicePlan = InstallerPlanFactory.SetControlWinService(installation.Info);
        _messenger.Send(new Messages.InstallerPlanMessage(setControlWinServicePlan, handle =>
            {
                var message = handle ? Resources.DefaultControlSet : Resources.DefaultControlNotSetPermission;
                _messenger.Send(new NotificationMessage(message));

                if (handle)
                {
                    _messenger.Send(new RefreshInstallationsMessage());
                }
            }));
    }

    /// <summary>
    /// Works the same way as SetControlService, but for the default gateway service.
    /// </summary>
    private void SetGatewayService(Models.Installation installation)
    {
        var setGatewayServicePlan = InstallerPlanFactory.SetDefaultGatewayService(installation.Info);
        _messenger.Send(new Messages.InstallerPlanMessage(setGatewayServicePlan, handled =>
            {
                var message = handled ? Resources.DefaultGateWaySet : Resources.DefaultGateWayNotSetPermission;
                _messenger.Send(new NotificationMessage(message));

                if (handled)
                {
                    _messenger.Send(new RefreshInstallationsMessage());
                }
            }));
    }

    private void StartHmi(Models.Installation installation)
    {
        // A false result from the target means the HMI could not be started, so the user is told
        // it was not found.
        if (_installationTarget.StartHmi(installation).Result == false)
        {
            _messenger.Send(new NotificationMessage(Resources.Error_HmiNotFound));
        }
    }

    private void ToggleFreezeInstallation(Models.Installation installation)
    {
        // Non-modular installations are always set frozen; modular ones flip their current state.
        if (!installation.ProductId.IsModular)
            installation.Settings.IsFrozen = true;
        else
            installation.Settings.IsFrozen = !installation.Settings.IsFrozen;

        // If an installation gets frozen we should delete its channels and most recent updates
        if (installation.Settings.IsFrozen)
        {
            // Frozen installations lose both channels and their most recent update and patch
            // records.
            installation.Settings.AddOnChannel = "";
            installation.Settings.SetupChannel = "";
            installation.Settings.MostRecentUpdates = null;
            installation.Settings.MostRecentPatch = null;
        }
        else
        {
            // On unfreeze, the channels are restored from the global settings. The most recent
            // update and patch records stay cleared.
            var settings = _settingsProvider.GetSettings(null);
            installation.Settings.AddOnChannel = settings.AddOnChannel;
            installation.Settings.SetupChannel = settings.SetupChannel;
        }

        // The settings are stored under the key of installation.Info, replacing any earlier entry.
        _settingsProvider.UpdateSettings(settings =>
            {
                settings.Installations[installation.Info.Key()] = installation.Settings;
                return true;
            }, installation.Info
        );

        // The button label and the installation list are refreshed after the change has been
        // stored.
        OnPropertyChanged(nameof(FreezeButtonText));
        _messenger.Send(new RefreshInstallationsMessage());
    }

    private Task DownloadPackagesAsync(Models.Installation installation)
    {
        // The cancellable ObservableTask is also passed into DownloadPackages, so the download can
        // report to it and read its cancellation token.
        ObservableTask task = new ObservableTask("Download packages")
        {
            CanCancel = true
        };

        // task.Task is assigned before the BackgroundTaskMessage is sent, so receivers get a task
        // that is already running.
        task.Task = Task.Run(() => _packageUtilsService.DownloadPackages(installation, task.CancellationToken, task));

        _messenger.Send(new BackgroundTaskMessage(task));

        // Returning the same task lets the command wait until the download finishes.
        return task.Task;
    }

    #endregion

    #region sub class

    /// <summary>
    /// Per-installation data used during repair: the installed packages and which of them the
    /// channel could not supply.
    /// </summary>
    private sealed class InstallationRepairInformation
    {
        public Models.Installation Installation { get; }
        public List<PackageInfo> InstalledPackages { get; }
        public List<PackageInfo> MissingPackages { get; set; } = new List<PackageInfo>();

        public InstallationRepairInformation(Models.Installation installation)
        {
            Installation = installation;
            // One PackageInfo is made per add-on at construction. MissingPackages starts empty and
            // is filled by CheckPackageAvailabilityForInstallationsAsync.
            InstalledPackages = Installation.AddOns.Select(x => new PackageInfo(x)).ToList();
        }
    }

    #endregion
    
    #region Can Execute Methods

    private bool CanExecuteControlService(Models.Installation installation)
    {
        // Enabled when the target allows it and this installation is not already the default
        // control, compared by location. When there is no default, only the target check applies.
        return _installationTarget.CanSetControlService(installation) && _serviceConfiguration.GetDefaultControl()?.Info.Location != installation.Info.Location;
    }

    private bool CanExecuteGatewayService(Models.Installation installation)
    {
        // Same rule as for the control service, but against the default gateway.
        return _installationTarget.CanSetGatewayService(installation) && _serviceConfiguration.GetDefaultGateway()?.Info.Location != installation.Info.Location;
    }


    #endregion

    private async Task OpenInstallationConfigSetup()
    {
        var config = _settingsProvider.GetConfig();
        // The wizard is seeded from the card's installation. Version and Setup both receive the
        // product id, and add-ons marked NoInstall in the config are left out.
        var data = new ConfigurationParameter
        {
            AddOnChannel = _installation.Settings.AddOnChannel,
            Version = _installation.ProductId,
            Setup = _installation.ProductId,
            AddOnsFromInstallation = _installation.AddOns.Where(x => !config.NoInstall(x.Package.Key.Id.Value, x.Package.Key.Id2)),
            Architecture = _installation.ProductId.Bit
        };

        // WPF controls belong to the thread that creates them, so both wizard pages are
        // constructed through the dispatcher.
        var param = new WizardInitializeParameter
        {
            Title = Resources.SetupConfigurationFile,
            ActivateParameter = data,
            Controls = [
                _dispatcher.Invoke(() => (IControlWrapper) new DefaultControlWrapper(new PageAddOnConfiguration())),
                _dispatcher.Invoke(() => (IControlWrapper) new DefaultControlWrapper(new PageConfigurationOverview()))
            ]
        };

        // Completes only once the wizard window has closed.
        await _navigator.ShowAndWaitForWindowAsync("wizard", param);
    }
}
