/*
 * Builds and owns the application's dependency-injection host: it loads plugins, decides on
 * feature flags, registers every service, view model, view and dialog, and then exposes the built
 * container as an IServiceProvider. The constructor resolves the plugin provider first, because
 * both the content root and the sandbox flag depend on it, and only then builds the host.
 * ConfigureServices registers the built-in services, then the plugin instances, and only
 * afterwards the default installation providers and the reporter, which are added only when the
 * plugins left those gaps. Callers must invoke StartAsync to run the hosted services and StopAsync
 * to shut the host down and dispose it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Extensibility;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.AddOnInformation;
using ELREVIA.Installer.Services.AddOnInformationService;
using ELREVIA.Installer.Services.Filesystem;
using ELREVIA.Installer.Services.InstallationSearch;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.Services.Update;
using ELREVIA.Installer.Services.UpdateService;
using ELREVIA.Installer.WPF.Commands;
using ELREVIA.Installer.WPF.Dialogs;
using ELREVIA.Installer.WPF.Dialogs.NewInstallation;
using ELREVIA.Installer.WPF.Dialogs.Sandbox;
using ELREVIA.Installer.WPF.Dialogs.Wizard;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using ELREVIA.Installer.WPF.ViewModels.Parameters;
using ELREVIA.Installer.WPF.ViewModels.Sandbox;
using ELREVIA.Installer.WPF.ViewModels.Sandbox.CreateSandboxFromInstallation;
using ELREVIA.Installer.WPF.ViewModels.Sandbox.DuplicateSandbox;
using ELREVIA.Installer.WPF.ViewModels.SetupConfiguration;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using ELREVIA.Installer.WPF.Views;
using ELREVIA.Installer.WPF.ViewModels.NewInstallation;
using ELREVIA.Installer.WPF.ViewModels.PackageInformation;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Deployment.UpdateScheduler.Services.UpdateScheduler.Implementation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using IEnvironment = Deployment.Common.IEnvironment;
using ISetupRepositoryProvider = ELREVIA.Installer.Services.ISetupRepositoryProvider;
using SetupRepositoryProvider = ELREVIA.Installer.Services.SetupRepositoryProvider;

namespace ELREVIA.Installer.WPF
{
    /// <summary>
    /// Wraps a generic host and forwards GetService to its container, so other code can use this
    /// object wherever an IServiceProvider is expected. Only the instance built with isMainApp set
    /// is published through the static ServiceProvider.
    /// </summary>
    internal sealed class AppServices : IServiceProvider
    {
        /// <summary>
        /// Directory of the assembly that defines App. It is used for plugin discovery and as the
        /// configuration base path, and it is independent of the content root chosen later.
        /// </summary>
        private static readonly string AppDirectory = Path.GetDirectoryName(typeof(App).Assembly.Location);
        private static readonly string PluginsDirectory = Path.Combine(AppDirectory, "Customization");

        private readonly IPluginProvider _pluginProvider;
        private readonly IHost _host;
        private readonly ILogger<App> _logger;

        /// <summary>
        /// Set only when the main app is constructed, and false when the app was started as a
        /// command.
        /// </summary>
        public static bool ShowNavBar { get; private set; }

        /// <summary>
        /// Rewritten by every construction, main app or not, from whether an OEM plugin is present.
        /// </summary>
        public static bool IsSandboxEnabled { get; private set; }

        /// <summary>
        /// Global access point for the main app's container; null until a main-app instance has
        /// been constructed.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }

        public AppServices(IPluginProvider pluginProvider, bool isMainApp, bool isCalledAsCommand, string contentRootDir)
        {
            // Falls back to scanning the Customization folder when no provider is injected; the
            // cast to ILogger selects the constructor overload.
            _pluginProvider = pluginProvider ?? new PluginProvider(PluginsDirectory, (ILogger)null);
            // Sandbox support is turned off whenever an OEM plugin is loaded, and this also
            // decides later whether SandboxInstallationProvider is registered.
            IsSandboxEnabled = !_pluginProvider.HasOemPlugin;

            // _pluginProvider must already be assigned here, because the builder reads the custom
            // identifier and the registrations read the plugin's instances.
            var builder = CreateHostBuilder(isMainApp, contentRootDir);
            _host = builder.Build();
            // _logger stays null during Build, so the unhandled-exception handler hooked in
            // ConfigureLogging uses a null check until this assignment runs.
            _logger = _host.Services.GetRequiredService<ILogger<App>>();

            if (isMainApp)
            {
                ShowNavBar = !isCalledAsCommand;
                ServiceProvider = this;
            }
        }

        private IHostBuilder CreateHostBuilder(bool isMainApp, string contentRootDir)
        {
            var customIdentifier = _pluginProvider.GetCustomIdentifier();
            // An explicit content root wins; otherwise the directory is derived from the plugin's
            // custom identifier and whether this is the main app.
            var contentDir = contentRootDir ?? IOUtils.GetContentRootDirectory(customIdentifier, isMainApp);

            var builder = Host.CreateDefaultBuilder()
                .UseContentRoot(contentDir)
                .ConfigureAppConfiguration((builder) =>
                {
                    // Points file-based configuration at the executable's directory, which is
                    // separate from the content root set above.
                    builder.SetBasePath(AppDirectory);
                })
                .ConfigureLogging(ConfigureLogging)
                .ConfigureServices(ConfigureServices);

            return builder;
        }

        private void ConfigureLogging(HostBuilderContext context, ILoggingBuilder builder)
        {
            // Log levels and provider settings come from the "Logging" configuration section.
            builder.AddConfiguration(context.Configuration.GetSection("Logging"));

            // A process-wide hook that runs each time logging is configured. Crashes are logged as
            // critical once _logger exists, and the ExceptionObject is passed as null when it is
            // not an Exception.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                _logger?.LogCritical(e.ExceptionObject as Exception, "Unhandled Exception");
            };
        }

        private void ConfigureServices(IServiceCollection services)
        {
            // Stops the console lifetime from printing its startup and shutdown status lines.
            services.Configure<ConsoleLifetimeOptions>((opts) => { opts.SuppressStatusMessages = true; });
            // Binds EventLogSettings from the EventLog provider's part of the logging
            // configuration.
            LoggerProviderOptions.RegisterProviderOptions<EventLogSettings, EventLogLoggerProvider>(services);

            services.AddSingleton<ILockFileService, LockFileService>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<IAddOnInformationService, AddOnInformation>();
            services.AddSingleton<ConfigurationParameter>();
            services.AddSingleton<IInstallationSearchService, InstallationSearchService>();
            services.AddSingleton<IPackageEngineService, PackageEngineService>();
            services.AddSingleton<IProductHandler, ProductHandler>();
            services.AddSingleton<ISandBoxService, SandBoxService>();
            services.AddSingleton<IPlugInCacheService, ELREVIA.Installer.Services.PlugInCacheService.PlugInCacheService>();
            services.AddSingleton<IInstallerService, InstallerService>();
            services.AddSingleton<ICertificateDisplayService, CertificateDisplayService>();
            services.AddSingleton<ICertificateService, CertificateService>();
            // Transient, so each consumer gets its own handler, while the IPackageHandler wrapper
            // below is shared.
            services.AddTransient<ILocalPackageHandler, LocalPackageHandler>();
            services.AddSingleton<IPackageHandler, PackageHandlerWrapper>();
            services.AddSingleton<IDispatcher, ApplicationDispatcher>();
            services.AddSingleton<IPackageDBContext, SqlitePackageDBContext>();
            services.AddSingleton<IInstallationImportExport, JsonInstallationImportExport>();
            services.AddSingleton<IPackageManagerService, PackageManagerService>();
            services.AddSingleton<ISettingsProvider, JsonFileSettingsProvider>();
            services.AddTransient<IRegistryService, RegistryService>();
            services.AddTransient<ISystemRegistry, SystemRegistry>();
            services.AddTransient<IShellService, ShellService>();
            // A later registration at the Customization step also maps ICustomization, and a
            // single resolution returns the last one, which is the plugin's instance.
            services.AddSingleton<ICustomization, ELREVIA.Installer.Services.Customization>();
            services.AddSingleton<ITime, Time>();
            services.AddSingleton<IEnvironment, ProductionEnvironment>();
            // The file system is resolved through an abstraction, so consumers depend on the
            // interface and not on static System.IO calls.
            services.AddSingleton<System.IO.Abstractions.IFileSystem, System.IO.Abstractions.FileSystem>();

            services.AddSingleton<ISetupRepositoryProvider, SetupRepositoryProvider>();
            services.AddSingleton<IPackageRepositoryProvider, PackageRepositoryProvider>();
            // The factory hands the host the same singleton that consumers inject. Without the
            // factory the host would start a separate instance that nobody else sees.
            services.AddHostedService<ISetupRepositoryProvider>(s => s.GetRequiredService<ISetupRepositoryProvider>());
            services.AddHostedService<IPackageRepositoryProvider>(s => s.GetRequiredService<IPackageRepositoryProvider>());

            services.AddSingleton<IPackageDependencyCache, PackageDependencyCache>();

            services.AddSingleton<IUpdateScheduler, UpdateScheduler>();
            // Like the repository providers, the scheduler is started by the host as the same
            // singleton instance that consumers inject.
            services.AddHostedService<IUpdateScheduler>(s => s.GetRequiredService<IUpdateScheduler>());

            services.AddSingleton<IInstallationTarget, InstallationTarget>();
            services.AddSingleton<IServiceConfiguration, ServiceConfiguration>();
            services.AddSingleton<IPackageManagerSelfUpdater, PackageManagerSelfUpdater>();

            // The elevation check runs once, at the first resolution, and the singleton keeps that
            // choice: a non-elevated process gets the forwarding runner, an elevated one runs
            // plans directly.
            services.AddSingleton<IInstallerPlanRunner>(provider =>
            {
                if (!provider.GetRequiredService<IShellService>().IsElevated())
                {
                    // ActivatorUtilities fills the constructor from the container, so these
                    // concrete runners need no registrations of their own.
                    return ActivatorUtilities.CreateInstance<ForwardingInstallerPlanRunner>(provider);
                }

                return ActivatorUtilities.CreateInstance<InstallerPlanRunner>(provider);
            });

            services.AddSingleton<MainViewModel>();
            services.AddSingleton<NavBarViewModel>();
            services.AddSingleton<InstallationDetailViewModel>();
            services.AddSingleton<MultipleInstallationsPackageMissingList>();
            // Forwards the interface to the concrete singleton, so both types share one instance
            // instead of creating two.
            services.AddSingleton<IInstallationDetailViewModel>(p => p.GetRequiredService<InstallationDetailViewModel>());
            services.AddSingleton<IInstallationsViewModel, InstallationsViewModel>();
            services.AddSingleton<IFooterViewModel, FooterViewModel>();
            services.AddSingleton<SettingsViewModel>();
            // Transient view models are built fresh for each dialog or page, so no state carries
            // over between openings.
            services.AddTransient<SelectInstallationTypeViewModel>();
            services.AddTransient<InstallationComparisonViewModel>();
            services.AddTransient<NewInstallationExpressViewModel>();
            services.AddTransient<PageConfigurationOverviewViewModel>();
            services.AddTransient<PageAddOnConfigurationViewModel>();
            services.AddTransient<PageSetupConfigurationViewModel>();
            services.AddTransient<SetupSelectionViewModel>();
            services.AddTransient<AddOnSelectionViewModel>();
            services.AddTransient<DuplicateSandboxProgressViewModel>();
            services.AddTransient<CreateSandboxDownloadPrerequisitesViewModel>();
            services.AddTransient<CreateSandboxProgressViewModel>();
            services.AddTransient<SandboxSelectDirectoryViewModel>();
            services.AddTransient<WizardHostViewModel>();
            services.AddTransient<IInstallationEditorViewModel, InstallationEditorViewModel>();
            services.AddTransient<PackageInformationViewModel>();
            services.AddTransient<SelfUpdateViewModel>();
            services.AddTransient<IInstallationEditorViewModel, InstallationEditorViewModel>();
            services.AddTransient<ExecutableInformationDialogViewModel>();
            services.AddTransient<ICreateSandboxViewModel, CreateSandboxViewModel>();
            services.AddTransient<TerminateProcessViewModel>();
            services.AddTransient<CreditsViewModel>();
            services.AddTransient<RunInstallerPlanViewModel>();
            services.AddTransient<SelectProjectViewModel>();
            services.AddTransient<SelectInstallationViewModel>();
            services.AddTransient<AboutViewModel>();
            services.AddTransient<RegisterSandboxDialogViewModel>();
            services.AddTransient<NewInstallationViewModel>();
            // Consumers depend on the abstract base types, and these lines pick the concrete
            // implementations.
            services.AddTransient<AbstractInstallationCompletedViewModel, InstallationCompletedViewModel>();
            services.AddTransient<AbstractInstallationProgressViewModel, InstallationProgressViewModel>();
            services.AddTransient<AbstractInstallationMetadataViewModel, InstallationMetadataViewModel>();
            services.AddTransient<IInstallationWizardMainViewModel, InstallationWizardMainViewModel>();
            
            // Singleton, so every lookup through the locator goes to the same container.
            services.AddSingleton<ViewModelLocator>();

            // Views
            services.AddSingleton<MainWindow>();
            // The main views are singletons, so navigating back to one shows the same instance
            // with its state kept.
            services.AddSingleton<InstallationsView>();
            services.AddSingleton<InstallationDetailView>();
            services.AddSingleton<SettingsView>();

            // a Service that Navigates between the Views
            services.AddSingleton<INavigator>(serviceProvider =>
            {
                // Built by hand so the string keys below can be mapped to view types before anyone
                // resolves the navigator.
                var navigator = new NavigatorService(serviceProvider,
                    serviceProvider.GetRequiredService<IDispatcher>(),
                    serviceProvider.GetRequiredService<IMessenger>(),
                    serviceProvider.GetRequiredService<IShellService>(),
                    serviceProvider.GetRequiredService<ICustomization>());

                // Each key maps to a view or dialog type that the navigator resolves from the
                // container, so every type listed must also be registered in this method. For
                // example, "settings" resolves the singleton SettingsView, while "about" creates a
                // new AboutDialog each time.
                navigator.Configure("win-main", typeof(MainWindow));
                navigator.Configure("installations", typeof(InstallationsView));
                navigator.Configure("installation-detail", typeof(InstallationDetailView));
                navigator.Configure("multipleinstallation-packagelist", typeof(MultipleInstallationsPackageMissingList));
                navigator.Configure("settings", typeof(SettingsView));
                navigator.Configure("register-sandbox", typeof(RegisterSandboxDialog));
                navigator.Configure("create-sandbox", typeof(CreateSandboxDialog));
                navigator.Configure("choice-dialog", typeof(ChoiceDialog));
                navigator.Configure("confirmation-dialog", typeof(ConfirmationDialog));
                navigator.Configure("installation-wizard-main", typeof(InstallationWizardDialogMain));
                navigator.Configure("about", typeof(AboutDialog));
                navigator.Configure("select-installation", typeof(SelectInstallationDialog));
                navigator.Configure("run-installer-plan", typeof(RunInstallerPlanDialog));
                navigator.Configure("message-box", typeof(MessageBoxDialog));
                navigator.Configure("select-project", typeof(SelectProjectDialog));
                navigator.Configure("credits", typeof(CreditsDialog));
                navigator.Configure("terminate-process", typeof(TerminateProcessDialog));
                navigator.Configure("installation-editor", typeof(InstallationEditorDialog));
                navigator.Configure("executable-information", typeof(ExecutableInformationDialog));
                navigator.Configure("notification-log", typeof(NotificationLogDialog));
                navigator.Configure("wizard", typeof(WizardHost));
                navigator.Configure("self-update", typeof(SelfUpdateDialog));
                navigator.Configure("package-information", typeof(PackageInformationDialog));
                navigator.Configure("addon-selection", typeof(AddOnSelectionDialog));
                navigator.Configure("modal-message", typeof(MessageModalDialog));
                navigator.Configure("installation-compare", typeof(InstallationComparisonDialog));
                return navigator;
            });

            // Also runs as a hosted service, using the same navigator instance that consumers
            // inject.
            services.AddHostedService<INavigator>(provider => provider.GetRequiredService<INavigator>());

            // Singleton services for the View.
            services.AddSingleton<INewInstallationService, NewInstallerService>();
            services.AddSingleton<INotificationLogService, NotificationLogService>();
            services.AddSingleton<ISandBoxServiceUIWrapper, SandBoxServiceUIWrapper>();
            services.AddSingleton<IPackageUtilsService, PackageUtilsService>();
            services.AddSingleton<IPostInstallActionService, PostInstallActionService>();
            services.AddSingleton<IInstallationTaskProvider, InstallationTaskProvider>();
            services.AddSingleton<IDialogService, DialogService>();
            // Registers the toolkit's shared default messenger instance, so code that uses the
            // default directly and code that injects IMessenger talk on the same channel.
            services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);

            // Transient Services
            services.AddTransient<IUpdater, Updater>();
            services.AddTransient<InstallPackagesCommand>();
            services.AddTransient<ViewInstallationCommand>();
            services.AddTransient<InstallPackageFileCommand>();
            services.AddTransient<OpenProjectCommand>();
            services.AddTransient<ExecuteCommand>();
            services.AddTransient<HandleUrlCommand>();
            services.AddTransient<IBlackListChecker,BlacklistChecker>();
            // Several runners share one service type. Resolving
            // IEnumerable<IInstallerActionRunner> yields all nine in this order, while a single
            // resolution yields only the last, CreateInstallationActionRunner.
            services.AddSingleton<IInstallerActionRunner, InstallGatewayActionRunner>();
            services.AddSingleton<IInstallerActionRunner, InstallPrerequisitesActionRunner>();
            services.AddSingleton<IInstallerActionRunner, CreateSandboxActionRunner>();
            services.AddSingleton<IInstallerActionRunner, SetControlWinServiceActionRunner>();
            services.AddSingleton<IInstallerActionRunner, SetDefaultGatewayServiceActionRunner>();
            services.AddSingleton<IInstallerActionRunner, UninstallPackagesActionRunner>();
            services.AddSingleton<IInstallerActionRunner, InstallPackagesActionRunner>();
            services.AddSingleton<IInstallerActionRunner, RemoveInstallationActionRunner>();
            services.AddSingleton<IInstallerActionRunner, CreateInstallationActionRunner>();

            // Dialogs
            services.AddTransient<RegisterSandboxDialog>();
            services.AddTransient<CreateSandboxDialog>();
            services.AddTransient<ChoiceDialog>();
            services.AddTransient<ConfirmationDialog>();
            services.AddTransient<InstallationWizardDialogMain>();
            services.AddTransient<AboutDialog>();
            services.AddTransient<SelectInstallationDialog>();
            services.AddTransient<RunInstallerPlanDialog>();
            services.AddTransient<MessageBoxDialog>();
            services.AddTransient<SelectProjectDialog>();
            services.AddTransient<CreditsDialog>();
            services.AddTransient<TerminateProcessDialog>();
            services.AddTransient<InstallationEditorDialog>();
            services.AddTransient<ExecutableInformationDialog>();
            services.AddTransient<NotificationLogDialog>();
            services.AddTransient<WizardHost>();
            services.AddTransient<SelfUpdateDialog>();
            services.AddTransient<PackageInformationDialog>();
            services.AddTransient<AddOnSelectionDialog>();
            services.AddTransient<MessageModalDialog>();
            services.AddTransient<InstallationComparisonDialog>();
            services.AddTransient<InstallationWizardCompletedDialog>();
            services.AddTransient<InstallerProgressDialog>();
            services.AddTransient<InstallationWizardMetadataOverviewPage>();

            //Customization
            ConfigurePlugins(services);
            // Added after the default ICustomization, so it takes precedence for single
            // resolutions.
            services.AddSingleton<ICustomization>(_pluginProvider.Customization);
            services.AddSingleton<AppCustomizer>();

            // only register if no custom installations exist or are enabled.
            if (!services.Any(sd => sd.ServiceType == typeof(IInstallationProvider)) || _pluginProvider.Customization.IsFlagSet("Services", "EnableDefaultInstallations")) {
                services.AddSingleton<IInstallationProvider, DefaultInstallationProvider>();
                // Uses the flag derived from the absence of an OEM plugin, so OEM builds never get
                // the sandbox installation provider.
                if (IsSandboxEnabled)
                {
                    services.AddSingleton<IInstallationProvider, SandboxInstallationProvider>();
                }
                services.AddSingleton<IInstallationProvider, ApaddonTargetInstallationProvider>();
                // The default executable handler is tied to the same condition, so it is added
                // only together with the default installations.
                services.AddSingleton<IExecutableHandlerProvider, DefaultExecutableHandler>();
            }

            // A reporter from a plugin suppresses the default, so DefaultReporter is used only
            // when ConfigurePlugins added none.
            var hasReporter = services.Any(sd => sd.ServiceType == typeof(IReporter));
            if (!hasReporter) {
                services.AddSingleton<IReporter, DefaultReporter>();
            }
        }
        
        /// <summary>
        /// Registers every plugin-supplied instance as a singleton under its interface, so each one
        /// joins the enumerable of that service type. Empty plugin lists add nothing, which lets
        /// the fallbacks in ConfigureServices apply.
        /// </summary>
        private void ConfigurePlugins(IServiceCollection services) {
            foreach (var provider in _pluginProvider.InstallationProviders) {
                services.AddSingleton<IInstallationProvider>(provider);
            }

            foreach (var provider in _pluginProvider.PackageInfoProviders) {
                services.AddSingleton<IPackageInfoProvider>(provider);
            }

            foreach (var provider in _pluginProvider.ExecutableHandlerProviders)
            {
                services.AddSingleton<IExecutableHandlerProvider>(provider);
            }

            foreach (var provider in _pluginProvider.ReporterProvider)
            {
                services.AddSingleton<IReporter>(provider);
            }
        }

        public Task StartAsync()
        {
            // Starts all hosted services in registration order: the repository providers, the
            // update scheduler, then the navigator. A missing host yields a completed task.
            return _host?.StartAsync() ?? Task.CompletedTask;
        }

        public async Task StopAsync()
        {
            if (_host != null)
            {
                // The using block disposes the host even if stopping throws. After this call the
                // instance cannot be started again.
                using (_host)
                {
                    // Hosted services get five seconds to stop before the host abandons waiting on
                    // them.
                    await _host.StopAsync(TimeSpan.FromSeconds(5));
                }
            }
        }

        public object GetService(Type serviceType)
        {
            // Returns null for unregistered types, and also when the host is absent, instead of
            // throwing.
            return _host?.Services.GetService(serviceType);
        }
    }
}
