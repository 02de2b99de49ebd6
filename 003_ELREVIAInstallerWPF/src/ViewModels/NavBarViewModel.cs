/*
 * Backs the installer's navigation bar. It exposes commands that switch pages, open wizards and
 * dialogs, and launch help or store pages, plus bindable state: the page title, the filter text,
 * notification counts and an available setup update. The constructor subscribes to
 * notification-log changes and messenger messages, then starts background initialization from
 * settings. Each InstallationsUpdatedMessage records the newest installed product and, if no check
 * loop is running, starts ObserveUpdates. That loop polls every two seconds and queries the
 * current channel's repository once _nextUpdateCheck has passed. Messages that set
 * _nextUpdateCheck to now force a check on the next tick, and _syncRoot guards the channel and
 * task bookkeeping shared across threads.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using ELREVIA.Installer.Implementation.Model;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Resources;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Update;
using ELREVIA.Installer.WPF.Dialogs.NewInstallation;
using ELREVIA.Installer.WPF.Dialogs.SetupConfigurationFile;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Parameters;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.Model;
using Lanrovel.Engineering.Customization.Lanrovel;
using Lanrovel.Engineering.LegalNotes;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class NavBarViewModel : ViewModelBase
    {
        private readonly IServiceConfiguration _serviceConfiguration;
        private readonly INavigator _navigator;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly ELREVIA.Installer.Services.ISettingsProvider _settingsProvider;
        private readonly ILogger _logger;
        private readonly ITime _time;
        private readonly IShellService _shellService;
        private readonly IMessenger _messenger;
        private readonly INotificationLogService _notificationLogService;
        private readonly IDispatcher _dispatcher;
        private readonly IUpdateService _updateService;
        private readonly ICustomization _customization;
        /// <summary>
        /// Spacing between automatic essentials checks; it is added to the persisted last-check
        /// time when the loop starts and to the current time before each query.
        /// </summary>
        private readonly TimeSpan _updateCheckInterval = TimeSpan.FromDays(1);
        /// <summary>
        /// Serializes channel, restored-update and update-task bookkeeping between BeginInitialize,
        /// the messenger handlers and the task start in OnInstallationsUpdated.
        /// </summary>
        private readonly object _syncRoot = new object();
        private bool _servicesOk;
        /// <summary>
        /// Null until BeginInitialize reads settings or a SetupChannelChangedMessage arrives; while
        /// null, ObserveUpdates makes no repository query.
        /// </summary>
        private string _setupChannel;
        /// <summary>
        /// The running update-check loop; a new one is started only when none exists or the
        /// previous one has completed.
        /// </summary>
        private ObservableTask _updateCheckTask;
        /// <summary>
        /// Highest product id from the latest installation list, compared against AvailableUpdate
        /// to decide whether that update is already installed.
        /// </summary>
        private IProductId _newestInstallation;
        private ArtifactId<SetupKey, SetupVersion> _availableUpdate;
        /// <summary>
        /// The loop checks on its first two-second tick at or after this time; handlers set it to
        /// now to force an early check.
        /// </summary>
        private DateTime _nextUpdateCheck;
        private string _installationFilterText = string.Empty;

        public bool IsSandboxEnabled => AppServices.IsSandboxEnabled;

        public ICommand NavigateToInstallationsCommand { get; }

        public ICommand NavigateToSettingsCommand { get; }

        public ICommand AddInstallationCommand { get; }

        public ICommand ShowNotificationLog { get; }
        public ICommand RegisterSandboxCommand { get; }
        public ICommand CreateSandboxCommand { get; }
        public ICommand SetupConfigurationFileCommand { get; }
        public ICommand CompareInstallationsCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }

        public ICommand RefreshPage { get; }

        public ICommand AboutCommand { get; }

        public ICommand InstallerHelpCommand { get; }

        public ICommand LegalNotesCommand { get; }

        public ICommand StoreHelpCommand { get; }

        public bool ServicesOk
        {
            get => _servicesOk;
            private set => SetProperty(ref _servicesOk, value);
        }

        public string CurrentPageTitle
        {
            get
            {
                // Pages other than these two yield null, which also makes FilterTextVisible false.
                return _navigator.CurrentPageKey switch
                {
                    "installations" => Resources.Installations,
                    "settings" => Resources.Settings,
                    _ => null
                };
            }
        }

        public string NotificationLogUnseenCount
        {
            // Counted on every read rather than cached; OnEntriesChanged and navigation raise
            // change notifications so bindings re-read it.
            get { return _notificationLogService.Logs.Count(r => r.Viewed == false).ToString(); }
        }

        public string NotificationLogCount
        {
            get { return _notificationLogService.Logs.Count.ToString(); }
        }

        public string InstallationFilterText
        {
            get => _installationFilterText;
            // The filter is broadcast before PropertyChanged is raised, and both happen even when
            // the value is unchanged, unlike the SetProperty-backed properties.
            set
            {
                _installationFilterText = value;
                _messenger.Send(new InstallationFilterMessage { FilterText = value });
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(InstallationFilterText)));
            }
        }

        /// <summary>
        /// Compares localized titles, so this is true only while the installations page is current.
        /// </summary>
        public bool FilterTextVisible => CurrentPageTitle == Resources.Installations;

        /// <summary>
        /// True on every other page, including when CurrentPageKey is null.
        /// </summary>
        public bool AllowBrowseBack => _navigator.CurrentPageKey != "installations";

        public ArtifactId<SetupKey, SetupVersion> AvailableUpdate
        {
            get => _availableUpdate;
            private set => SetProperty(ref _availableUpdate, value);
        }

        public NavBarViewModel(IServiceConfiguration serviceConfiguration,
            INavigator navigator,
            ELREVIA.Installer.Services.ISettingsProvider settingsProvider,
            ISetupRepositoryProvider setupRepositoryProvider,
            ILogger<NavBarViewModel> logger,
            ITime time,
            IMessenger messenger,
            IShellService shellService,
            INotificationLogService notificationLogService,
            IDispatcher dispatcher,
            IUpdateService updateService,
            ICustomization customization)
            : base(messenger)
        {
            _serviceConfiguration = serviceConfiguration;
            _navigator = navigator;
            _setupRepositoryProvider = setupRepositoryProvider;
            _settingsProvider = settingsProvider;
            _logger = logger;
            _time = time;
            _shellService = shellService;
            _messenger = messenger;
            _notificationLogService = notificationLogService;
            _dispatcher = dispatcher;
            _updateService = updateService;
            _customization = customization;
            _notificationLogService.OnEntriesChanged += delegate
            {
                OnPropertyChanged(nameof(NotificationLogUnseenCount));
                OnPropertyChanged(nameof(NotificationLogCount));
            };

            _messenger.Register<SetupChannelChangedMessage>(this, (_, msg) => OnSetupChannelChanged(msg));
            _messenger.Register<InstallationsUpdatedMessage>(this, (_, msg) => OnInstallationsUpdated(msg));
            // These properties derive from navigator and log state that this class does not track,
            // so every navigation re-raises them.
            _messenger.Register<NavigationMessage>(this, (_, _) =>
            {
                OnPropertyChanged(nameof(CurrentPageTitle));
                OnPropertyChanged(nameof(AllowBrowseBack));
                OnPropertyChanged(nameof(FilterTextVisible));
                OnPropertyChanged(nameof(NotificationLogCount));
                OnPropertyChanged(nameof(NotificationLogUnseenCount));
            });
            // Makes the running loop check on its next tick; if this arrives before ObserveUpdates
            // starts, the loop's first statement overwrites the value from settings.
            _messenger.Register<CheckForUpdatesMessage>(this, (_, _) => _nextUpdateCheck = _time.Now);

            NavigateToInstallationsCommand = new AsyncCommand(async () =>
            {
                // NavigateTo runs on a thread-pool thread, and the command completes when it
                // returns.
                await Task.Run(() => { _navigator.NavigateTo("installations"); });
            });

            NavigateToSettingsCommand = new AsyncCommand(async () =>
            {
                await Task.Run(() => { _navigator.NavigateTo("settings"); });
            });

            AddInstallationCommand = new AsyncCommand(async () => { await OpenNewInstallationWizard(); });
            CheckForUpdatesCommand = new AsyncCommand(async () =>
            {
                // No query happens here: the first message resets _nextUpdateCheck through the
                // handler registered above, and the loop then performs the check.
                await Task.Run(() =>
                {
                    _messenger.Send(new CheckForUpdatesMessage());
                    _messenger.Send(new NotificationMessage(Resources.SearchingForUpdates));
                });
            });
            RegisterSandboxCommand =
                new AsyncCommand(async () => await _navigator.ShowDialogAsync("register-sandbox", Resources.RegisterSandbox));
            CreateSandboxCommand =
                new AsyncCommand(async () =>
                    await _navigator.ShowDialogAsync("create-sandbox", Resources.CreateCleanSandboxFromSetup));
            SetupConfigurationFileCommand = new AsyncCommand(OpenSetupConfigurationDialog);
            CompareInstallationsCommand = new AsyncCommand(CompareInstallations);
            RefreshPage = new AsyncCommand(async () => { await _navigator.RefreshAsync(); });
            AboutCommand = new AsyncCommand(() => navigator.ShowDialogAsync("about", Resources.About));
            InstallerHelpCommand = new RelayCommand(InstallerHelp);
            LegalNotesCommand = new RelayCommand(LegalNotes);
            StoreHelpCommand = new RelayCommand(StoreHelp);
            ShowNotificationLog = new AsyncCommand(() =>
                navigator.ShowDialogAsync("notification-log", Resources.NotificationDialog_Title, _notificationLogService));

            // Fire-and-forget, so ServicesOk and a restored AvailableUpdate appear later through
            // property notifications.
            Task.Run(BeginInitialize);
        }

        private async Task CompareInstallations()
        {
            await _navigator.ShowDialogAsync("installation-compare", Resources.CompareInstallations);
        }

        private void BeginInitialize()
        {
            var settings = _settingsProvider.GetSettings();
            lock (_syncRoot)
            {
                // Keeps a channel already set by a SetupChannelChangedMessage that was handled
                // before initialization ran.
                if (_setupChannel is null)
                {
                    _setupChannel = settings.SetupChannel;
                }

                // Restores an update found earlier; CheckForNewestEssentialsVersion clears this
                // persisted value before each query.
                if (settings.MostRecentUpdate is not null)
                {
                    AvailableUpdate = settings.MostRecentUpdate.CreateId();
                }
            }

            // True only when both a default gateway and a default control are configured.
            ServicesOk = _serviceConfiguration.GetDefaultGateway() is not null &&
                         _serviceConfiguration.GetDefaultControl() is not null;
        }

        private void OnInstallationsUpdated(InstallationsUpdatedMessage msg)
        {
            // Sorted descending so FirstOrDefault yields the highest id; an empty list gives null.
            var installationIds = msg.Installations.Select(inst => inst.ProductId)
                .OrderByDescending(id => id);

            var newest = installationIds?.FirstOrDefault();
            // The block also runs when nothing is recorded yet and the list is empty, so an empty
            // list still starts the loop. Example: installed generation 3, version 2.1 against an
            // update of generation 3, version 2.1 passes both comparisons, so the update is
            // cleared.
            if (_newestInstallation is null ||
                (newest is not null && newest.Equals(_newestInstallation) == false))
            {
                _newestInstallation = newest;
                if (_newestInstallation is not null && AvailableUpdate is not null &&
                    _newestInstallation.Generation >= AvailableUpdate.Key.GenerationAsVersion() &&
                    _newestInstallation.Version >= AvailableUpdate.Version.ToVersion())
                {
                    AvailableUpdate = null;
                }

                CancellationToken ct;
                lock (_syncRoot)
                {
                    // Returning here leaves the already updated _newestInstallation and
                    // AvailableUpdate for the running loop to use.
                    if (_updateCheckTask is not null && _updateCheckTask.Task?.IsCompleted != true)
                    {
                        return;
                    }

                    _updateCheckTask?.Cancel();
                    _updateCheckTask = new ObservableTask(Resources.TaskNavBarEssentialsUpdateCheck)
                    {
                        SilentCompletion = true
                    };
                    // The token is captured in a local so the loop keeps its own token even after
                    // _updateCheckTask is replaced.
                    ct = _updateCheckTask.CancellationToken;
                    _updateCheckTask.Task = Task.Run(() => ObserveUpdates(ct), ct);
                }
            }
        }

        private void OnSetupChannelChanged(SetupChannelChangedMessage msg)
        {
            // Unlocked fast path; the comparison is repeated under the lock because another thread
            // may change the channel in between.
            if (_setupChannel == msg.Channel)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_setupChannel != msg.Channel)
                {
                    _setupChannel = msg.Channel;
                    // Drops the old channel's update and schedules an immediate check against the
                    // new channel.
                    AvailableUpdate = null;
                    _nextUpdateCheck = _time.Now;
                }
            }
        }

        private async Task<bool> ObserveUpdates(CancellationToken ct)
        {
            // Continues from the persisted last check: if it was 10:00 yesterday, the next check
            // is due at 10:00 today. If it is already past, the first tick after the initial
            // eight-second wait checks.
            _nextUpdateCheck = _settingsProvider.GetSettings().LastEssentialsCheck + _updateCheckInterval;
            await _time.Delay(TimeSpan.FromSeconds(8), ct);
            while (!ct.IsCancellationRequested)
            {
                await _time.Delay(TimeSpan.FromSeconds(2), ct);
                // Checks happen at most once per two-second tick, with an extra eight-second pause
                // after each query.
                if (_time.Now >= _nextUpdateCheck && !ct.IsCancellationRequested)
                {
                    if (_newestInstallation is not null && AvailableUpdate is not null &&
                        _newestInstallation.Generation >= AvailableUpdate.Key.GenerationAsVersion() &&
                        _newestInstallation.Version >= AvailableUpdate.Version.ToVersion())
                    {
                        AvailableUpdate = null;
                    }

                    // With no channel or no repository for it, _nextUpdateCheck stays in the past,
                    // so the lookup is retried on every tick.
                    if (_setupChannel is not null)
                    {
                        var repository = _setupRepositoryProvider[_setupChannel];
                        if (repository is not null)
                        {
                            await CheckForNewestEssentialsVersion(repository);
                            // Reached whether or not the query failed, because
                            // CheckForNewestEssentialsVersion catches its own exceptions.
                            await _time.Delay(TimeSpan.FromSeconds(8), ct);
                        }
                    }
                }
            }

            return true;
        }

        private async Task CheckForNewestEssentialsVersion(ISetupRepository repository)
        {
            try
            {
                // The next check is scheduled and the settings are written before the query, so a
                // failing query waits a full interval instead of retrying every tick.
                _nextUpdateCheck = _time.Now + _updateCheckInterval;
                _settingsProvider.UpdateSettings(s =>
                {
                    s.MostRecentUpdate = null;
                    s.LastEssentialsCheck = _time.Now;
                    return true;
                });

                ArtifactId<SetupKey, SetupVersion> newest = await _updateService.GetNewestEssentialsVersion(repository);
                // Example: installed generation 3, version 1.4 against newest generation 3,
                // version 1.5 sets AvailableUpdate. Installed generation 4 against newest
                // generation 3 does not. With no known installation, the result is assigned even
                // when it is null.
                if (_newestInstallation is null || (newest is not null &&
                                                    (_newestInstallation.Generation < newest.Key.GenerationAsVersion() ||
                                                     (_newestInstallation.Generation == newest.Key.GenerationAsVersion() &&
                                                      _newestInstallation.Version < newest.Version.ToVersion()))))
                {
                    AvailableUpdate = newest;
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed so one failed query does not end the ObserveUpdates loop.
                _logger.LogError(e, "Setup update check failed");
            }
        }

        private void InstallerHelp()
        {
            // The injected shell service and customization determine how the help start page is
            // opened.
            new InstallerHelp(_shellService, _customization).OpenHelpStartPage();
        }

        private void LegalNotes()
        {
            // Builds its own customization from a fixed name instead of using _customization;
            // ShowDialog blocks until the form is closed.
            var customization = new Lanrovel.Engineering.Customization.Lanrovel.Customization("PLC Designer Installer");
            LegalNotesForm legalNotesForm = new LegalNotesForm(customization, Resources.ELREVIA);
            legalNotesForm.ShowDialog();
        }

        private void StoreHelp()
        {
            // An installed OS UI culture of en-US selects the US store. Otherwise, a current
            // thread UI culture matching "de" under the Matches extension selects the German page,
            // and any other culture selects the English page.
            var url = string.Equals(CultureInfo.InstalledUICulture.Name, "en-us",
                StringComparison.InvariantCultureIgnoreCase)
                ? "https://us.store.vendor.example/"
                : Thread.CurrentThread.CurrentUICulture.Matches(new CultureInfo("de"))
                    ? "https://store.vendor.example/de/"
                    : "https://store.vendor.example/en/";
            // UseShellExecute lets the shell open the address with its default handler rather than
            // treating it as an executable path.
            var psi = new ProcessStartInfo(url) { UseShellExecute = true };
            _shellService.StartProcess(new Process { StartInfo = psi });
        }

        private async Task OpenSetupConfigurationDialog()
        {
            // Each page is created through the dispatcher so that the UI controls are built on the
            // dispatcher's thread, whichever thread runs the command.
            var parameter = new WizardInitializeParameter()
            {
                Title = Resources.SetupConfigurationFile,
                ActivateParameter = new ConfigurationParameter() { HideServerIcon = true },
                Controls = new List<IControlWrapper>
                {
                    _dispatcher.Invoke(() => new DefaultControlWrapper(new PageSetupConfiguration())),
                    _dispatcher.Invoke(() => new DefaultControlWrapper(new PageAddOnConfiguration())),
                    _dispatcher.Invoke(() => new DefaultControlWrapper(new PageConfigurationOverview()))
                }
            };
            // The command stays busy until the wizard window closes.
            await _navigator.ShowAndWaitForWindowAsync("wizard", parameter);
        }

        async Task OpenNewInstallationWizard()
        {
            var parameter = new WizardInitializeParameter()
            {
                Title = Resources.NewInstallation,
                ActivateParameter = new NewInstallationParameter(),
                Controls = new List<IControlWrapper> { _dispatcher.Invoke(() => new DefaultControlWrapper(new SelectInstallationTypePage())) },
            };
            await _navigator.ShowAndWaitForWindowAsync("wizard", parameter);
        }
    }
}
