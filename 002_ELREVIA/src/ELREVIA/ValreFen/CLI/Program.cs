/*
 * Runs a command-line tool on the .NET generic host and System.CommandLine. Main builds the host,
 * where CreateHostBuilder and ConfigureServices register core services, plugin-supplied services
 * and fallback defaults. It then starts the hosted services, applies the CLI customization, and
 * lets CreateRootCommand pick a culture and attach the subcommands before the parsed command runs.
 * The static _pluginProvider is shared state: it is created when Program is first touched and is
 * read again during host setup and service registration. Command errors are logged and become exit
 * code 1, and the host is disposed on every exit after it has been built.
 */
using ValreFen.CLI;
using ELREVIA.Installer;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Extensibility;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Filesystem;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Installer.Services.PlugInCacheService;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.Utils;
using Deployment.Common;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Deployment.UpdateScheduler.Services.UpdateScheduler.Implementation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Configuration;
using Microsoft.Extensions.Logging.EventLog;
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace ELREVIA.ValreFen.CLI
{
    public static partial class Program
    {
        /// <summary>
        /// Folder holding the executing assembly. Static initializers run in text order and
        /// PluginsDirectory reads this field while _pluginProvider is constructed, so declaring the
        /// provider above it would hand null to Path.Combine, which throws.
        /// </summary>
        private static readonly string AppDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        /// <summary>
        /// Recomputed on each access: the Customization subfolder of the application folder.
        /// </summary>
        private static string PluginsDirectory => Path.Combine(AppDirectory, "Customization");
        /// <summary>
        /// Assigned in Main once the host is built and null before that, which is why every use
        /// goes through ?.
        /// </summary>
        private static ILogger? _logger;
        /// <summary>
        /// Created once per process, before any host exists, so CreateHostBuilder and
        /// ConfigureServices can read the plugin identifier, the customization and the plugin
        /// services while the host is being set up.
        /// </summary>
        private static IPluginProvider _pluginProvider = new PluginProvider(PluginsDirectory, null);

        /// <summary>
        /// Writes an information entry to the Windows event log.
        /// </summary>
        /// <remarks>
        /// The application must have requested administrator rights to execute this instruction.
        /// </remarks>
        private static void WriteToEventLog(string message)
        {
            try
            {
                string logSource = "Contoso Automation Suite Setup";
                string logName = "Application";

                // CreateEventSource throws for a source that already exists, so creation happens
                // only on the first run; the new source is registered under the Application log.
                if(!EventLog.SourceExists(logSource))
                {
                    EventLog.CreateEventSource(logSource, logName);
                }

                // Entries are always written at Information level under the fixed source name.
                EventLog.WriteEntry(logSource, message, EventLogEntryType.Information);
            }
            catch
            {
                // Do not propagate errors to installer.
            }
        }

        /// <summary>
        /// Returns the exit code from InvokeAsync: 0 on success, 1 when the exception handler below
        /// caught a command error, or the parser's own code for invalid input.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static async Task<int> Main(params string[] args)
        {
            // Building happens outside the try, so an exception here propagates out of Main with
            // nothing to dispose.
            var host = CreateHostBuilder(args)
                .Build();

            try
            {
                // The logger category is RootCommand; the same logger serves the
                // unhandled-exception hook and the command exception handler.
                _logger = host.Services.GetRequiredService<ILogger<RootCommand>>();

                // This hook only logs and does not keep the process alive. A payload that is not
                // an Exception is logged with a null exception.
                AppDomain.CurrentDomain.UnhandledException += (_, e) => _logger?.LogCritical(e.ExceptionObject as Exception, "Unhandled Exception");

                // Starts the hosted services registered in ConfigureServices, the two repository
                // providers and the update scheduler, before any command code runs.
                await host.StartAsync();

                var customizer = host.Services.GetRequiredService<CliCustomizer>();
                customizer.ApplyCustomization();

                var rootCommand = CreateRootCommand(host, args);

                // UseDefaults adds the standard middleware such as help and parse-error reporting;
                // the handler below replaces the default exception handling.
                var commandLine = new CommandLineBuilder(rootCommand)
                    .UseDefaults()
                    .UseExceptionHandler((ex, context) =>
                    {
                        // The log gets the arguments joined, e.g. ["--getAddOns", "--id", "x"]
                        // gives "Args: --getAddOns, --id, x", while the console shows only the
                        // message.
                        _logger?.LogError(ex, $"Command Error. Args: {string.Join(", ", args ?? Array.Empty<string>())}");
                        Console.Error.WriteLine($"Error: {ex.Message} (see event log for details)");
                        context.ResultCode = 1;
                    })
                    .Build();

                var exitCode = await commandLine.InvokeAsync(args).ConfigureAwait(false);

                // Runs only when InvokeAsync returns normally; the ?. guards make it a no-op if no
                // IFileSystem can be resolved.
                host.Services?.GetService<IFileSystem>()?.ClearUsedDirectories();

                return exitCode;
            }
            finally
            {
                // Disposing the host also disposes the singleton services it created.
                host?.Dispose();
            }
        }

        /// <summary>
        /// Uses _pluginProvider, which the static initializer has already created by the time any
        /// member runs. The content root comes from the plugin's custom identifier, while
        /// configuration is based on the application folder.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            var pluginName = _pluginProvider.GetCustomIdentifier();

            var contentRoot = IOUtils.GetContentRootDirectory(pluginName, true);

            // Logging is set up by ConfigureLogging and services by ConfigureServices; both
            // callbacks run when Build is called.
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(contentRoot)
                .ConfigureAppConfiguration(builder => builder.SetBasePath(AppDirectory))
                .ConfigureLogging(ConfigureLogging)
                .ConfigureServices((_, services) => ConfigureServices(services));
        }

        /// <summary>
        /// Order matters: core services come first, then plugin services, then defaults. Each
        /// default is added only when a scan of the collection, as it stands at that moment, finds
        /// no plugin registration.
        /// </summary>
        private static void ConfigureServices(IServiceCollection services)
        {
            // Lets EventLogSettings for the event log logger provider be bound from the logging
            // configuration.
            LoggerProviderOptions.RegisterProviderOptions<EventLogSettings, EventLogLoggerProvider>(services);

            // All core services are shared singletons except IUpdater and ILocalPackageHandler,
            // which are created anew on each resolution. The repository providers are also
            // registered as hosted services by resolving the same singleton, so the instance the
            // host starts is the one other services receive.
            services.AddSingleton<IFileSystem, FileSystem>()
                    .AddSingleton<IEnvironment, ProductionEnvironment>()
                    .AddSingleton<ITime, Time>()
                    .AddSingleton<IShellService, ShellService>()
                    .AddSingleton<ISystemRegistry, SystemRegistry>()
                    .AddSingleton<IRegistryService, RegistryService>()
                    .AddSingleton<ISettingsProvider, JsonFileSettingsProvider>()
                    .AddSingleton<IInstallationImportExport, JsonInstallationImportExport>()
                    .AddSingleton<IPackageManagerService, PackageManagerService>()
                    .AddSingleton<IPackageManagerSelfUpdater, PackageManagerSelfUpdater>()
                    .AddTransient<IUpdater, Updater>()
                    .AddSingleton<IPackageDBContext, SqlitePackageDBContext>()
                    .AddSingleton<IInstallationTarget, InstallationTarget>()
                    .AddSingleton<IInstallerService, InstallerService>()
                    .AddSingleton<IPackageHandler, PackageHandlerWrapper>()
                    .AddTransient<ILocalPackageHandler, LocalPackageHandler>()
                    .AddSingleton<ISetupRepositoryProvider, SetupRepositoryProvider>()
                    .AddHostedService(provider => provider.GetService<ISetupRepositoryProvider>())
                    .AddSingleton<IPackageRepositoryProvider, PackageRepositoryProvider>()
                    .AddHostedService(provider => provider.GetService<IPackageRepositoryProvider>())
                    .AddSingleton<ISandBoxService, SandBoxService>()
                    .AddSingleton<ICertificateService, CertificateService>()
                    .AddSingleton<IPlugInCacheService, PlugInCacheService>()
                    .AddSingleton<IPackageEngineService, PackageEngineService>()
                    .AddSingleton<ILockFileService, LockFileService>();

            // Same pattern: the scheduler the host starts is the singleton injected elsewhere.
            services
                .AddSingleton<IUpdateScheduler, UpdateScheduler>()
                .AddHostedService(provider => provider.GetRequiredService<IUpdateScheduler>());

            // Must run before the checks below, which decide on defaults by looking for
            // registrations that plugins added.
            ConfigurePlugins(services);
                     
            // Registered as an existing instance, so every consumer shares the plugin's
            // customization object.
            services.AddSingleton(_pluginProvider.Customization);
            
            services.AddSingleton<CliCustomizer>();

            // Example: with no plugin provider this is false and the defaults are added. A plugin
            // provider suppresses them unless the Services/EnableDefaultInstallations flag is set,
            // in which case plugin and default providers coexist.
            var hasInstallationProvider = services.Any(sd => sd.ServiceType == typeof(IInstallationProvider));

            if (!hasInstallationProvider || _pluginProvider.Customization.IsFlagSet("Services", "EnableDefaultInstallations"))
            {
                // Ensure one instance per interface per installation type.
                services.AddSingleton<IInstallationProvider, DefaultInstallationProvider>();

                // The sandbox provider is left out when the plugin provider reports an OEM plugin.
                if (!_pluginProvider.HasOemPlugin)
                {
                    services.AddSingleton<IInstallationProvider, SandboxInstallationProvider>();
                }

                // With several IInstallationProvider registrations, resolving
                // IEnumerable<IInstallationProvider> yields all of them in registration order,
                // while resolving a single one yields the last registered.
                services.AddSingleton<IInstallationProvider, ApaddonTargetInstallationProvider>();
            }

            // The same gap check for IReporter: any plugin reporter replaces the default entirely.
            var hasReporter = services.Any(sd => sd.ServiceType == typeof(IReporter));

            if (!hasReporter)
            {
                // Ensure one instance per interface per installation type.
                services.AddSingleton<IReporter, DefaultReporter>();
            }
        }

        /// <summary>
        /// Passes each entry of the plugin provider's four collections to AddSingleton, in the
        /// provider's order.
        /// </summary>
        private static void ConfigurePlugins(IServiceCollection services)
        {
            foreach (var installationProvider in _pluginProvider.InstallationProviders)
            {
                services.AddSingleton(installationProvider);
            }

            foreach (var packageInfoProvider in _pluginProvider.PackageInfoProviders)
            {
                services.AddSingleton(packageInfoProvider);
            }

            foreach (var executableHandlerProvider in _pluginProvider.ExecutableHandlerProviders)
            {
                services.AddSingleton(executableHandlerProvider);
            }

            foreach (var reporter in _pluginProvider.ReporterProvider)
            {
                services.AddSingleton(reporter);
            }
        }

        /// <summary>
        /// Parses the arguments once up front only to choose a culture, then builds and returns the
        /// root command; Main parses the arguments again when invoking.
        /// </summary>
        internal static RootCommand CreateRootCommand(IHost host, string[] args)
        {
            // Unknown tokens become parse errors instead of being ignored.
            var rootCommand = new RootCommand(Resources.RootDescription) { TreatUnmatchedTokensAsErrors = true };
            // Global, so --culture is accepted with any subcommand and appears in the tokens read
            // below.
            rootCommand.AddGlobalOption(new System.CommandLine.Option<string>(Constants.OptionCulture));
            var parseResult = rootCommand.Parse(args);
            // Null means no culture was taken from the tokens; only then do the saved settings
            // apply.
            var culture = CommandLineHelper.SetCultureFromTokens(parseResult.Tokens);

            if (culture == null)
            {
                // An empty Culture setting leaves the thread culture unchanged. An unknown name
                // makes CultureInfo throw, and since this runs outside command invocation the
                // exception leaves Main.
                var settings = host.Services.GetRequiredService<ISettingsProvider>().GetSettings();
                if (!string.IsNullOrEmpty(settings.Culture))
                {
                    // Both formatting culture and resource-lookup culture are set, on the current
                    // thread only.
                    System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(settings.Culture);
                    System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(settings.Culture);
                }
            }

            // Commands are built after the culture is chosen, each with constructor dependencies
            // resolved from the host's services.
            var commands = new Command[] {
                Create<UpdateCommand>(host),
                Create<CanCreateInstallationCommand>(host),
                Create<CreateFixedInstallationCommand>(host),
                Create<CreateInstallationCommand>(host),
                Create<CreateInstallationFromFileCommand>(host),
                Create<CreateSuitableInstallationCommand>(host),
                Create<DiscoverAddOnsCommand>(host),
                Create<DiscoverAddOnUpdatesCommand>(host),
                Create<DiscoverSetupUpdatesCommand>(host),
                Create<GetAddOnCommand>(host),
                Create<GetAddOnsCommand>(host),
                Create<GetInstallationCommand>(host),
                Create<GetInstallationsCommand>(host),
                Create<InstallAddOnCommand>(host),
                Create<InstallAddOnFromFileCommand>(host),
                Create<RemoveAllInstallationsCommand>(host),
                Create<RemoveInstallationCommand>(host),
                Create<SearchInstallationCommand>(host),
                Create<StartInstallationCommand>(host),
                Create<UninstallAddOnCommand>(host),
                Create<DownloadAddOnCommand>(host),
                Create<RemoveSandboxCommand>(host),
                Create<AddSandboxCommand>(host),
                Create<InstallAddOnsCommand>(host),
                Create<CreateSandboxFromProductIdCommand>(host),
                Create<CreateSandboxFromInstallationCommand>(host),
                Create<DiscoverSetupsCommand>(host),
                Create<CreateEventLogSourceCommand>(host)
            };

            // Added in name order rather than array order, so the help listing is sorted; OrderBy
            // compares the names using the current culture just chosen.
            foreach (var command in commands.OrderBy(x => x.Name))
            {
                rootCommand.AddCommand(command);
            }

            return rootCommand;
        }

        /// <summary>
        /// Instantiates T without registering it, filling constructor parameters from the
        /// container; throws if a parameter cannot be resolved.
        /// </summary>
        private static T Create<T>(IHost host)
        {
            return ActivatorUtilities.CreateInstance<T>(host.Services);
        }
    }
}
