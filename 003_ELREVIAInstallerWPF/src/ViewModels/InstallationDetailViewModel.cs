/*
 * Backs the page for one installation. It loads the setup and add-on channel lists, reads the
 * installed add-ons from the package database, and keeps two live lists fed from the add-on
 * channel: one browses available add-ons and one watches for updates. Commands turn the selected
 * rows into PackageInfo lists and pass them to InstallerPlanFactory. SendPlan posts the resulting
 * plan through the messenger; its callback reloads the installed list, restarts the update check
 * and asks for the installations to refresh. Picking another add-on channel saves the settings and
 * rebuilds both channel-fed lists, but not while ActivateAsync is restoring the stored channels.
 */
using System.IO;
using System.Reactive.Linq;
using System.Windows.Input;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.PackageInformation;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Detail page of one installation: its channels and the installed, available and updatable
/// add-ons. Every change to the installation goes out as an installer plan.
/// </summary>
public sealed class InstallationDetailViewModel : ViewModelBase, IInstallationDetailViewModel
{
    /// <summary>
    /// Given to both observable sources (browse and updates) when they are handed to their
    /// AddOnCollection.
    /// </summary>
    private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(30);

    private readonly ISettingsProvider _settingsProvider;
    private readonly IPackageDBContext _packageDbContext;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly ISetupRepositoryProvider _setupRepositoryProvider;
    private readonly IInstallationTarget _installationTarget;
    private readonly IInstallationImportExport _importExport;
    private readonly IInstallationTaskProvider _installationTaskProvider;
    private readonly ILocalPackageHandler _localPackageHandler;
    private readonly IDialogService _dialogService;
    private Installation _installation;
    /// <summary>
    /// Set while ActivateAsync fills the channel lists and restores their selection. This keeps
    /// SaveChannels from writing the restored values back and keeps the add-on channel handler from
    /// reloading in the middle of activation.
    /// </summary>
    private bool _isLoadingChannels;

    public InstallationDetailViewModel(IDispatcher dispatcher, IMessenger messenger, INavigator navigator, IDialogService dialogService,
        ISettingsProvider settingsProvider, IPackageDBContext packageDbContext, IPackageRepositoryProvider packageRepositoryProvider,
        ISetupRepositoryProvider setupRepositoryProvider, IInstallationTarget installationTarget, IInstallationImportExport importExport,
        IInstallationTaskProvider installationTaskProvider, ILocalPackageHandler localPackageHandler, IRegistryService registryService)
        : base(messenger)
    {
        _dialogService = dialogService;
        _settingsProvider = settingsProvider;
        _packageDbContext = packageDbContext;
        _packageRepositoryProvider = packageRepositoryProvider;
        _setupRepositoryProvider = setupRepositoryProvider;
        _installationTarget = installationTarget;
        _importExport = importExport;
        _installationTaskProvider = installationTaskProvider;
        _localPackageHandler = localPackageHandler;

        var installer = registryService.GetInstallerVersion();
        if (installer != null)
        {
            // The version is rebuilt from three parts: generation from the key, then patch and
            // hotfix. Example: generation 5, patch 2 and hotfix 1 give 5.2.1. With no registry
            // entry, InstallerVersion stays null.
            InstallerVersion = new SemanticVersion($"{installer.Key.Generation}.{installer.Version.Patch}.{installer.Version.Hotfix}");
        }

        SetupChannels = new ViewModelCollection<ISetupRepository>(dispatcher);
        AddOnChannels = new ViewModelCollection<IPackageRepository>(dispatcher);
        InstalledAddOns = new AddOnCollection(dispatcher, settingsProvider);
        AvailableAddOns = new AddOnCollection(dispatcher, settingsProvider);
        AvailableUpdates = new AddOnCollection(dispatcher, settingsProvider);
        // A setup channel change is only saved. Nothing is reloaded.
        SetupChannels.SelectedItemChanged += _ => SaveChannels();
        AddOnChannels.SelectedItemChanged += _ =>
        {
            // Both lists are rebuilt only when the save went through, which means no channel
            // loading is running and an installation is set.
            if (SaveChannels())
            {
                UpdateAvailableAddOns(null);
                ResetUpdateCheck();
            }
        };

        // Failures in the async commands are sent through the messenger as exception messages.
        Action<Exception> onError = e => Messenger.Send(e);
        BrowseCommand = new RelayCommand(() => Messenger.Send(new NavigationRequestMessage(Navigation.Perspectives.Browse, NavigationRequest.Perspective)));
        InstallAddOnFromFileCommand = new AsyncCommand(InstallFromFileAsync, null, onError) { RequiresElevation = true };
        // The export runs through Task.Run on a pool thread.
        ExportInstallationConfigurationCommand = new AsyncCommand(() => Task.Run(ExportConfiguration), null, onError);
        ImportAddOnConfigurationCommand = new AsyncCommand(ImportConfigurationAsync, null, onError) { RequiresElevation = true };
        // Search only sets the filter text on the available list.
        SearchCommand = new RelayCommand<string>(text => AvailableAddOns.SearchText = text);
        CheckForUpdatesCommand = new RelayCommand(ResetUpdateCheck);
        InstallSelectedCommand = new AsyncCommand(() => InstallPackagesAsync(Selected(AvailableAddOns)), null, onError) { RequiresElevation = true };
        UpdateSelectedCommand = new AsyncCommand(UpdateSelectedAsync, null, onError) { RequiresElevation = true };
        UninstallSelectedCommand = new AsyncCommand(UninstallSelectedAsync, null, onError) { RequiresElevation = true };
        // The can-execute check needs a row with an AddOn, so unreadable entries (null AddOn)
        // can't open the information dialog.
        ShowPackageInformationCommand = new AsyncCommand<AddOnDetailViewModel>(vm => navigator.ShowDialogAsync("package-information", vm.Name,
            new PackageInformationParameter(vm.AddOn, Installation)), vm => vm?.AddOn != null, onError);
    }

    public IViewModelCollection<ISetupRepository> SetupChannels { get; }
    public IViewModelCollection<IPackageRepository> AddOnChannels { get; }
    public AddOnCollection InstalledAddOns { get; }
    public AddOnCollection AvailableAddOns { get; }
    public AddOnCollection AvailableUpdates { get; }

    public Installation Installation
    {
        get => _installation;
        private set => SetProperty(ref _installation, value);
    }

    public SemanticVersion InstallerVersion { get; }

    public ICommand BrowseCommand { get; }
    public ICommand InstallAddOnFromFileCommand { get; }
    public ICommand ExportInstallationConfigurationCommand { get; }
    public ICommand ImportAddOnConfigurationCommand { get; }
    public ICommand SearchCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }
    public ICommand InstallSelectedCommand { get; }
    public ICommand UpdateSelectedCommand { get; }
    public ICommand UninstallSelectedCommand { get; }
    public ICommand ShowPackageInformationCommand { get; }

    /// <summary>
    /// The selected channel's name wins. With no selection, for example when the stored name
    /// matched no channel, the installation's stored setting is used.
    /// </summary>
    private string AddOnChannel => AddOnChannels.SelectedItem?.Name ?? Installation?.Settings.AddOnChannel;

    /// <summary>
    /// Takes the installation to show; without one the current installation is reloaded.
    /// </summary>
    public async Task ActivateAsync(object parameter)
    {
        // Any other parameter keeps the current installation and just reloads it.
        if (parameter is Installation installation)
        {
            Installation = installation;
        }

        if (Installation == null)
        {
            return;
        }

        await Task.Run(() =>
        {
            // The flag is set inside the background work so it covers both Initialize calls and
            // both selection assignments. The finally clears it even if loading throws.
            _isLoadingChannels = true;
            try
            {
                // Blank channel names and names the provider resolves to null are skipped.
                SetupChannels.Initialize(_setupRepositoryProvider.GetChannels().Where(c => !string.IsNullOrEmpty(c)).Select(c => _setupRepositoryProvider[c]).Where(r => r != null));
                AddOnChannels.Initialize(_packageRepositoryProvider.GetChannels().Where(c => !string.IsNullOrEmpty(c)).Select(c => _packageRepositoryProvider[c]).Where(r => r != null));
                // The selection is restored by name, and a missing name leaves it null. The
                // SelectedItemChanged this raises reaches SaveChannels, which returns false
                // because of the flag.
                SetupChannels.SelectedItem = SetupChannels.Items.FirstOrDefault(r => r.Name == Installation.Settings.SetupChannel);
                AddOnChannels.SelectedItem = AddOnChannels.Items.FirstOrDefault(r => r.Name == Installation.Settings.AddOnChannel);
            }
            finally
            {
                _isLoadingChannels = false;
            }

            // Once the flag is cleared, the lists are loaded once, explicitly, for the restored
            // channel.
            UpdateInstalledAddOns();
            UpdateAvailableAddOns(null);
            ResetUpdateCheck();
        });
    }

    public void Standby()
    {
        // Only the two channel-fed lists have live subscriptions to stop. Their items stay, and
        // the installed list has no source.
        AvailableAddOns.Cleanup();
        AvailableUpdates.Cleanup();
    }

    public Task InstallPackagesAsync(List<PackageInfo> packages)
    {
        if (Installation != null && packages?.Count > 0)
        {
            // No plan is sent without an installation or for a null or empty list.
            SendPlan(InstallerPlanFactory.InstallPackages(Installation, packages, null, true, false, AddOnChannel));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds to the list every installed add-on that needs one of the listed add-ons (not only
    /// optionally), those that need the added ones too.
    /// </summary>
    public ObservableTask GetResolvingReferencingAddOnsTask(List<PackageInfo> packages)
    {
        var task = new ObservableTask(Resources.ResolveReferences) { SilentCompletion = true };
        task.Task = Task.Run(() =>
        {
            // An index loop over the live Count, not foreach, because referencing add-ons are
            // appended to this same (caller's) list and get visited too. Example: uninstalling A
            // where B needs A and C needs B: B is appended while A is checked, and C is appended
            // when the loop reaches B.
            for (var i = 0; i < packages.Count; i++)
            {
                task.CancellationToken.ThrowIfCancellationRequested();
                // A package key without Id is looked up with Guid.Empty.
                var key = packages[i].Key;
                foreach (var referencing in _packageDbContext.GetReferencingAddOns(Installation, key.Id ?? Guid.Empty, key.Id2))
                {
                    // Entries whose Value is true are skipped. The PackageKeyEquals check keeps a
                    // key from being added twice, which also bounds the loop.
                    if (!referencing.Value && !packages.Any(p => p.Key.PackageKeyEquals(referencing.Key.Key)))
                    {
                        packages.Add(referencing.Key);
                    }
                }
            }

            // Completion is reported explicitly before returning. A cancellation throws at the
            // check above and never gets here.
            task.OnCompleted();
            return true;
        }, task.CancellationToken);
        return task;
    }

    public void UpdateInstalledAddOns()
    {
        if (Installation == null)
        {
            return;
        }

        // Installation.AddOns is refreshed from the database first, because ResetUpdateCheck also
        // reads it.
        Installation.AddOns = _packageDbContext.GetAddOns(Installation).ToList();
        var config = _settingsProvider.GetConfig();
        // Add-ons are hidden when either the add-on's own flag or the settings config says so.
        InstalledAddOns.Initialize(Installation.AddOns
            .Where(a => !a.HideInUI && !config.HideInUI(a.Package.Key.Id, a.Package.Key.Id2))
            .Select(a => new AddOnDetailViewModel(a)), false);
    }

    /// <summary>
    /// Lists the given packages as available; without packages the add-on channel is browsed.
    /// </summary>
    public void UpdateAvailableAddOns(List<PackageInfo> packages)
    {
        if (packages != null)
        {
            // Given packages become placeholder add-ons built only from key, version and name,
            // with no channel query.
            AvailableAddOns.Initialize(packages.Select(p => new AddOnDetailViewModel(AddOn.CreateEmpty(p.Key, p.Version, p.Name))), true);
            return;
        }

        var channel = AddOnChannel;
        if (string.IsNullOrEmpty(channel))
        {
            // Without a channel, the list is set empty and completed instead of querying.
            AvailableAddOns.Initialize(Enumerable.Empty<AddOnDetailViewModel>(), true);
            return;
        }

        var config = _settingsProvider.GetConfig();
        // A lazy pipeline: each subscription calls GetBrowseDataAsync once, flattens the returned
        // collections (a null result counts as none) and drops keys the config hides or marks as
        // not installable.
        var source = Observable.FromAsync(ct => _packageRepositoryProvider.GetBrowseDataAsync(channel, null, ct))
            .SelectMany(list => list ?? [])
            .SelectMany(collection => collection.Collection)
            .Where(data => !config.HideInUI(data.Key.Id, data.Key.Id2) && !config.NoInstall(data.Key.Id, data.Key.Id2))
            .Select(data => new AddOnDetailViewModel(new AddOn(data)));
        AvailableAddOns.Initialize(source, true, LoadTimeout);
        // The retry callback calls this whole method again, so the source is rebuilt from the
        // channel current at that moment.
        AvailableAddOns.SetRetryOnError(TimeSpan.FromMinutes(1), _ => UpdateAvailableAddOns(null));
    }

    /// <summary>
    /// Cancellation propagates to the caller. Any other failure becomes (false, [its message])
    /// instead of an exception.
    /// </summary>
    public async Task<(bool result, List<string> exceptions)> VerifyDependenciesAsyncSilent(List<PackageInfo> packages, CancellationToken cancellationToken)
    {
        var errors = new List<string>();
        try
        {
            var resolved = await _installationTaskProvider.ResolveAllDependenciesTask(Installation, packages, _localPackageHandler, null, AddOnChannel, cancellationToken);
            if (!resolved)
            {
                errors.Add(Resources.FollowingPackagesCouldNotBeFound);
            }

            return (resolved, errors);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            errors.Add(e.Message);
            return (false, errors);
        }
    }

    /// <summary>
    /// Watches the add-on channel for newer versions of the installed add-ons, starting afresh.
    /// </summary>
    public void ResetUpdateCheck()
    {
        var repository = _packageRepositoryProvider[AddOnChannel];
        // A snapshot of the installed packages, both for the update query and for showing each
        // update's installed version. With none installed, no query is made.
        var installed = Installation?.AddOns?.Select(a => a.Package).ToArray() ?? [];
        if (repository == null || installed.Length == 0)
        {
            AvailableUpdates.Initialize(Enumerable.Empty<AddOnDetailViewModel>(), true);
            return;
        }

        // Each update found is fetched as a full AddOn. Null results are dropped, and the matching
        // installed version is attached so the row shows from which version it updates.
        var source = _packageRepositoryProvider.ObserveUpdates(repository, installed)
            .SelectMany(id => Observable.FromAsync(ct => _packageRepositoryProvider.GetAddOn(repository, id.Key, id.Version, null, ct)))
            .Where(addOn => addOn != null)
            .Select(addOn => new AddOnDetailViewModel(addOn, installed.FirstOrDefault(i => i.Key.PackageKeyEquals(addOn.Package.Key))?.Version));
        AvailableUpdates.Initialize(source, true, LoadTimeout);
        // The forced check is requested only after the list has been given the new source.
        _packageRepositoryProvider.ForceCheckNow(repository);
    }

    /// <summary>
    /// Local package files that are gone are fetched from the add-on channel instead; false when
    /// some package then has no source.
    /// </summary>
    public bool RecreateRepositoryLocations(List<PackageInfo> packages)
    {
        // A package whose local file is gone loses its path and is marked to come from the
        // repository.
        foreach (var package in packages.Where(p => !string.IsNullOrEmpty(p.Path) && !File.Exists(p.Path)))
        {
            package.Path = null;
            package.Status.Availability = PackageAvailability.Repository;
        }

        // True if every package still has a local path, or else if the add-on channel resolves to
        // a repository. Example: two packages, one file deleted. Its path becomes null, so the
        // result depends only on the channel having a repository.
        return packages.All(p => p.Path != null) || _packageRepositoryProvider[AddOnChannel] != null;
    }

    /// <summary>
    /// Rows the user ticked, turned into install descriptors. Invalid rows can't be selected.
    /// </summary>
    private static List<PackageInfo> Selected(AddOnCollection collection) =>
        collection.Items.Where(a => a.IsSelected).Select(a => a.ToPackageInfo()).ToList();

    private Task UpdateSelectedAsync()
    {
        var packages = Selected(AvailableUpdates);
        if (packages.Count > 0)
        {
            SendPlan(InstallerPlanFactory.UpdatePackages(Installation, packages, true, false));
        }

        return Task.CompletedTask;
    }

    private async Task UninstallSelectedAsync()
    {
        var packages = Selected(InstalledAddOns);
        // Referencing add-ons are first added to packages and the resolving task is awaited. Only
        // a true result sends the uninstall plan, and that plan includes the added add-ons.
        if (packages.Count > 0 && await Messenger.SendAndWait(GetResolvingReferencingAddOnsTask(packages)))
        {
            SendPlan(InstallerPlanFactory.UninstallPackages(Installation, packages, false));
        }
    }

    private Task InstallFromFileAsync()
    {
        if (Installation != null && _dialogService.SelectFiles(out var files, Resources.FileFilter_Package))
        {
            // Local files go in as paths with no package list. The installer resolves them from
            // the files.
            SendPlan(InstallerPlanFactory.InstallPackages(Installation, null, files.Select(f => f.FullName), true, false, AddOnChannel));
        }

        return Task.CompletedTask;
    }

    private void ExportConfiguration()
    {
        if (Installation != null && _dialogService.SaveFile(out var file, Resources.FileFilter_Config))
        {
            _importExport.ExportInstallationConfiguration(Installation, file.FullName);
            Messenger.Send(new NotificationMessage(Resources.InstallationConfigExported));
        }
    }

    private Task ImportConfigurationAsync()
    {
        // The imported list goes through InstallPackagesAsync, so an empty import or a missing
        // installation sends nothing.
        return _dialogService.SelectFile(out var file, Resources.FileFilter_Config)
            ? InstallPackagesAsync(_importExport.ImportAddOnConfiguration(file.FullName).ToList())
            : Task.CompletedTask;
    }

    private void SendPlan(InstallerPlan plan)
    {
        // The callback ignores its bool and reloads after every plan, whatever the outcome.
        Messenger.Send(new InstallerPlanMessage(plan, (Action<bool>)(_ =>
        {
            UpdateInstalledAddOns();
            ResetUpdateCheck();
            Messenger.Send(new RefreshInstallationsMessage());
        })));
    }

    /// <summary>
    /// Stores the chosen channels with the installation; false while the channels are loaded.
    /// </summary>
    private bool SaveChannels()
    {
        // Returning false here also keeps the add-on channel handler from rebuilding the lists.
        if (_isLoadingChannels || Installation == null)
        {
            return false;
        }

        Installation.Settings.SetupChannel = SetupChannels.SelectedItem?.Name;
        Installation.Settings.AddOnChannel = AddOnChannels.SelectedItem?.Name;
        _settingsProvider.UpdateSettings(settings =>
        {
            // The installation's whole settings entry, keyed by its info, is replaced with the
            // in-memory settings.
            settings.Installations[Installation.Info.Key()] = Installation.Settings;
            return true;
        }, Installation.Info);
        return true;
    }
}
