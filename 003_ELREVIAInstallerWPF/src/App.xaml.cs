/*
 * Starts the WPF installer either as a windowed app or as a command-line tool, chosen from the
 * arguments before any window exists. The constructor builds the service container and replays a
 * pending argument file left by a self-update, which restarts the executable and shuts this
 * instance down. Otherwise it sets up the shared single-instance object and applies culture and
 * profile from the arguments or from settings. OnStartup then either runs RunAsCommand, which
 * registers and invokes the subcommands, or shows the main window and starts a self-update check.
 * RunSelfUpdate filters the offered update, asks the user and sends a SelfUpdateMessage whose
 * factory StartUpdateTask downloads, confirms, writes the argument file and starts the update;
 * OnExit stops the services and releases the single instance.
 */
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Extensibility;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Commands;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Management;
using System.Windows;

namespace ELREVIA.Installer.WPF;

[ExcludeFromCodeCoverage]
public partial class App : Application
{
    /// <summary>
    /// Set once in the constructor and read again in OnStartup to choose command mode over window
    /// mode.
    /// </summary>
    private readonly bool _isCalledAsCommand;
    private readonly AppServices _appServices;

    /// <summary>
    /// Shared by the constructor, OnStartup, LockMutex and OnExit and assigned by
    /// ApplySingleInstanceCustomization; the replay path returns before that assignment, which is
    /// why OnExit disposes it with a null-conditional call.
    /// </summary>
    internal static SingleInstance SingleInstance;

    /// <summary>
    /// File under the content root that StartUpdateTask fills with the current arguments and that
    /// the next constructor run replays and then deletes.
    /// </summary>
    public static string StartupArgFileName { get; set; } = "_UpdateStartupArgs.txt";

    /// <summary>
    /// Skip(1) drops element 0, the program path, so args holds only the user's arguments.
    /// </summary>
    public App()
      : this(isMainApp: true, Environment.GetCommandLineArgs().Skip(1).ToArray())
    {
    }

    private App(bool isMainApp, string[] args, IPluginProvider? pluginProvider = null)
    {
        _isCalledAsCommand = IsCalledAsCommand(args);
        // A separate root command that knows only --contentRoot reads that value first, because
        // the service container, and with it the content root used below, must exist before the
        // full parse.
        var contentRootOption = new Option<string>("--contentRoot");
        var contentRootAppRootCommand = new RootCommand { contentRootOption };
        var contentRootAppResult = contentRootAppRootCommand.Parse(args);
        string? contentRootDir = contentRootAppResult.ValueForOption<string>(contentRootOption);

        _appServices = new AppServices(pluginProvider, isMainApp, _isCalledAsCommand, contentRootDir: contentRootDir);
        IHostEnvironment hostEnvironment = _appServices.GetRequiredService<IHostEnvironment>();
        string? contentPath = hostEnvironment.ContentRootPath;
        string filePath = Path.Combine(contentPath, StartupArgFileName);
        // A leftover argument file means an update has just run: its lines are joined with spaces
        // into the arguments for a fresh start of this executable, and this instance then shuts
        // down without setting up anything else.
        if (File.Exists(filePath))
        {
            var fileLines = File.ReadAllLines(filePath);

#pragma warning disable CA1416 // Validate platform compatibility
            // The executable path is rebuilt as base directory plus friendly name plus .exe, for
            // example C:\App\ + Setup + .exe.
            System.Diagnostics.ProcessStartInfo startInfo = new()
            {
                Arguments = string.Join(" ", fileLines),
                FileName = AppDomain.CurrentDomain.BaseDirectory + AppDomain.CurrentDomain.FriendlyName + ".exe"
            };
#pragma warning restore CA1416 // Validate platform compatibility

            // The file is deleted before the restart; if it stayed, the new process would find it
            // again and repeat the restart. A failed delete is ignored.
            try
            {
                File.Delete(filePath);
            }
            catch { }
#pragma warning disable CA1416 // Validate platform compatibility
            System.Diagnostics.Process.Start(startInfo);
#pragma warning restore CA1416 // Validate platform compatibility

            Shutdown();
            return;
        }

        // Must run before the isMainApp branch, which reads SingleInstance.
        ApplySingleInstanceCustomization(_appServices);

        if (isMainApp)
        {
            // In command mode the single-instance object is disposed at once and
            // AttachToParentConsole is called; RunAsCommand calls DetachConsole at its end.
            if (_isCalledAsCommand)
            {
                SingleInstance.Dispose();
                NativeMethods.AttachToParentConsole();
            }
            else if (SingleInstance.IsAlreadyRunning && args.All(arg => arg != "--rerunAs")) // Without this check, the application would show the main window even if the single instance attempt failed
            {
                // Another instance is running and this is not an update rerun, so culture and
                // profile setup are skipped; OnStartup sees the same state and switches to the
                // running instance.
                return;
            }
        }

        // This parse only registers --culture and --profile as global options to read their
        // tokens; the real subcommands are added later in RunAsCommand.
        var rootCommand = new RootCommand(global::ELREVIA.Installer.WPF.Resources.RootCommandDescription);
        rootCommand.AddGlobalOption(new Option<string>("--culture"));
        rootCommand.AddGlobalOption(new Option<string>("--profile"));
        ParseResult parseResult = rootCommand.Parse(args);
        var selectedCulture = CommandLineHelper.SetCultureFromTokens(parseResult.Tokens);

        // The settings culture is a fallback used only when no culture came from the tokens, and
        // it sets both the formatting and UI culture of the current thread.
        if (selectedCulture == null)
        {
            var settingsProvider = _appServices.GetRequiredService<ISettingsProvider>();
            var settings = settingsProvider.GetSettings();
            var culture = settings.Culture;
            if (!string.IsNullOrEmpty(culture))
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
                System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(culture);
            }
        }
        CommandLineHelper.UncheckedProfile = CommandLineHelper.GetProfileFromCommandLineTokens(parseResult.Tokens);
    }

    /// <summary>
    /// Decides command mode from the raw arguments. Traces: [] gives false; ["--culture","de"]
    /// gives false; ["--noupdate"] or ["--rerunAs"] gives false; ["--noupdate","--rerunAs"] gives
    /// false; ["view","--location=D:\P"] reaches the end and gives true.
    /// </summary>
    private bool IsCalledAsCommand(string[] args)
    {
        if (args.Length == 0)
            return false;

        // If there are more than two parameters then some command must have been called, for example: --culture <>
        if (args.Length <= 2 &&
            args.Any(arg => arg.StartsWith("--culture")))
            return false;

        // parameter --rerunAs is for LTE and should not automatically trigger a command being called
        if (args.Length == 1 &&
            args.Any(arg => arg == "--noupdate" || arg == "--rerunAs"))
            return false;

        // --noupdate --rerunAs
        if (args.Length == 2 &&
            args.Any(arg => arg == "--noupdate") &&
            args.Any(arg => arg == "--rerunAs"))
            return false;

        return true;
    }

    /// <summary>
    /// Window-mode startup; command mode is handed to RunAsCommand and returns before any window
    /// setup.
    /// </summary>
    [ExcludeFromCodeCoverage]
    protected override async void OnStartup(StartupEventArgs e)
    {
        if (_isCalledAsCommand)
        {
            await RunAsCommand(e);
            return;
        }

        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // In window mode, closing the main window ends the app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // Detect if call is part of an update. If it is, we need to finish the first instance by locking the mutex and starting the new instance.
        if (e.Args.Any(arg => arg == "--rerunAs") &&
            SingleInstance.IsAlreadyRunning)
        {
            // Started without awaiting, so the main window still appears while LockMutex keeps
            // polling for the other instance.
            _ = Task.Run(LockMutex);
        }
        else if (SingleInstance.IsAlreadyRunning)
        {
            // Try to locate window handle and bring it to front
            var navigationService = _appServices.GetRequiredService<INavigator>();

            // After the switch this instance exits without starting services or showing a window.
            navigationService.SwitchToRunningInstance();
            Shutdown();
            return;
        }

        // Services are started and customization applied before the first window is shown.
        await _appServices.StartAsync();
        _appServices.GetRequiredService<AppCustomizer>().ApplyCustomization();

        INavigator navigator = _appServices.GetRequiredService<INavigator>();

        await navigator.ShowWindowAsync("win-main");

        // base.OnStartup runs after the main window exists and before navigation.
        base.OnStartup(e);

        navigator.NavigateTo("installations");

        // Both parts reduce to "no --noupdate argument"; the empty-array test only short-circuits.
        if (e.Args.Length == 0 || !e.Args.Any(arg => arg == "--noupdate"))
        {
            await RunSelfUpdate(
                updater: _appServices.GetRequiredService<IUpdater>(),
                messenger: _appServices.GetRequiredService<IMessenger>(),
                installationProviders: _appServices.GetRequiredService<IEnumerable<IInstallationProvider>>(),
                hostEnvironment: _appServices.GetRequiredService<IHostEnvironment>(),
                customization: _appServices.GetRequiredService<ICustomization>(),
                navigatorService: _appServices.GetRequiredService<INavigator>(),
                settingsProvider: _appServices.GetRequiredService<ISettingsProvider>(),
                executableHandlerProviders: _appServices.GetRequiredService<IEnumerable<IExecutableHandlerProvider>>());
        }

        IShellService shell = _appServices.GetRequiredService<IShellService>();
        // The event log source is created only when the process is elevated and the source is
        // missing.
        if (shell.IsElevated() && !shell.EventLogSourceExists("AP Installer"))
        {
            shell.EventLogCreateEventSource("AP Installer", "Application");
        }
    }

    /// <summary>
    /// Starts services, registers the six subcommands with the global options, invokes them with
    /// the arguments, then either exits with the command's code or keeps running while a window is
    /// open.
    /// </summary>
    private async Task RunAsCommand(StartupEventArgs e)
    {
        await _appServices.StartAsync();
        _appServices.GetRequiredService<AppCustomizer>().ApplyCustomization();

        var rootCommand = new RootCommand(global::ELREVIA.Installer.WPF.Resources.RootCommandDescription);
        rootCommand.AddCommand(_appServices.GetRequiredService<InstallPackagesCommand>());
        rootCommand.AddCommand(_appServices.GetRequiredService<ViewInstallationCommand>());
        rootCommand.AddCommand(_appServices.GetRequiredService<InstallPackageFileCommand>());
        rootCommand.AddCommand(_appServices.GetRequiredService<OpenProjectCommand>());
        rootCommand.AddCommand(_appServices.GetRequiredService<ExecuteCommand>());
        rootCommand.AddCommand(_appServices.GetRequiredService<HandleUrlCommand>());
        rootCommand.AddGlobalOption(new Option<string>("--culture", global::ELREVIA.Installer.WPF.Resources.CultureOptionDescription));
        rootCommand.AddGlobalOption(new Option<string>("--profile", global::ELREVIA.Installer.WPF.Resources.ProfileOptionDescription));

        // The exception handler writes the arguments, message and stack trace to the log and sets
        // result code 1; any failure inside the handler is swallowed.
        var commandLineBuilder = new CommandLineBuilder(rootCommand)
                                .UseDefaults()
                                .UseExceptionHandler(
                                    (exception, context) =>
                                    {
                                        try
                                        {
                                            var logger = _appServices.GetRequiredService<ILogger<RootCommand>>();

                                            logger.LogError("GUI Error. Args: " + (string.Join(", ", e.Args ?? [])) + Environment.NewLine + exception.Message + Environment.NewLine + exception.StackTrace);
                                            context.ResultCode = 1;
                                        }
                                        catch
                                        {
                                        }
                                    });

        var parser = commandLineBuilder.Build();
        // With explicit shutdown, windows opened or closed by a command do not end the app; only a
        // Shutdown call does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // --rerunAs is filtered out so the command parser never sees it; the rest is copied into a
        // new array.
        var exitCode = await rootCommand.InvokeAsync([.. e.Args.Where(arg => arg != "--rerunAs")]);

        // Args[0] exists here because IsCalledAsCommand returns false for an empty array; a first
        // argument containing "view" in any case counts as a view command.
        if (e.Args[0].Contains("view", StringComparison.InvariantCultureIgnoreCase))
        {
            // If another instance already shows the same location, it is brought to the front and
            // this one has already called Shutdown, so nothing else runs.
            if (SwitchToRunningInstanceWithSameView(e.Args, _appServices.GetRequiredService<IShellService>()))
            {
                return;
            }

            await RunSelfUpdate(
                updater: _appServices.GetRequiredService<IUpdater>(),
                messenger: _appServices.GetRequiredService<IMessenger>(),
                installationProviders: _appServices.GetRequiredService<IEnumerable<IInstallationProvider>>(),
                hostEnvironment: _appServices.GetRequiredService<IHostEnvironment>(),
                customization: _appServices.GetRequiredService<ICustomization>(),
                navigatorService: _appServices.GetRequiredService<INavigator>(),
                settingsProvider: _appServices.GetRequiredService<ISettingsProvider>(),
                executableHandlerProviders: _appServices.GetRequiredService<IEnumerable<IExecutableHandlerProvider>>());
        }

        IShellService shell = _appServices.GetRequiredService<IShellService>();
        if (shell.IsElevated() && !shell.EventLogSourceExists("AP Installer"))
        {
            shell.EventLogCreateEventSource("AP Installer", "Application");
        }

        NativeMethods.DetachConsole();

        // If no window is open in operating mode WizardManaged and application shall not be shut down, this prevents that the application closes
        if (MainWindow == null)
        {
            Environment.ExitCode = exitCode;
            Shutdown();
        }
        else
        {
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            base.OnStartup(e);
        }
    }

    /// <summary>
    /// Runs the update check as a background task shown through the messenger, then filters the
    /// result and asks the user before sending the message that starts the update.
    /// </summary>
    internal static async Task RunSelfUpdate(IUpdater updater,
        IMessenger messenger,
        IEnumerable<IInstallationProvider>? installationProviders,
        IHostEnvironment hostEnvironment,
        ICustomization customization,
        INavigator navigatorService,
        ISettingsProvider settingsProvider,
        IEnumerable<IExecutableHandlerProvider>? executableHandlerProviders)
    {
        var channel = "Releases";
        // The channel defaults to Releases; a customized value that is not a string becomes null
        // through the as cast.
        if (customization.HasValue("App", "SelfUpdateChannel"))
        {
            channel = customization.GetValue("App", "SelfUpdateChannel") as string;
        }

        var observableTask = new ObservableTask("Checking for updates...", Task.Run(async () =>
        {
            return await updater.CheckForUpdatesAsync(channel);
        }))
        { CanCancel = false, Description = "Checking for updates..." };

        messenger.Send(new BackgroundTaskMessage(observableTask));
        // A false result from CheckForUpdatesAsync ends the flow with no message.
        if (!await observableTask.Task)
        {
            return;
        }

        var update = updater.GetUpdateVersion();
        // Skips the update if any provider supports only an older installer; for example, with
        // update 3.0 and a provider at 2.5, the first such provider is named in the notification.
        if (update != null && installationProviders?.Any(p => p.SupportedInstallerVersion < update) == true)
        {
            var provider = installationProviders.First(p => p.SupportedInstallerVersion < update);
            messenger.Send(new NotificationMessage(string.Format(global::ELREVIA.Installer.WPF.Resources.SkippingUpdate_0_Provider_1_OnlySupportsV_2, update, provider.Identifier, provider.SupportedInstallerVersion)));
            return;
        }

        // Exceptions from reading settings or from the dialog are caught and fall through, so the
        // SelfUpdateMessage below is still sent.
        try
        {
            var skippedVersion = GetSkippedUpdateVersion(settingsProvider);
            // For example, skipped version 3.0 with offered 3.0 or 2.9 returns here; offered 3.1
            // goes on to the dialog.
            if (skippedVersion != null && skippedVersion >= update)
                return;

            if (await GetUserChoice(navigatorService, updater) == UserChoice.No)
                return;
        }
        catch { }

        // The message carries a factory, so download and start only happen when the receiver
        // invokes it.
        messenger.Send(new SelfUpdateMessage(() => StartUpdateTask(updater, messenger, hostEnvironment, navigatorService, executableHandlerProviders)));
    }

    private static Version? GetSkippedUpdateVersion(ISettingsProvider settingsProvider)
    {
        var settings = settingsProvider.GetSettings();

        return settings.SkippedUpdateVersion;
    }

    private static ObservableTask StartUpdateTask(IUpdater updater,
        IMessenger messenger,
        IHostEnvironment hostEnvironment,
        INavigator navigator,
        IEnumerable<IExecutableHandlerProvider>? executableHandlerProviders)
    {
        // Created with no task first so the lambda below can report progress and descriptions on
        // this same object.
        var updateTask = new ObservableTask("Update", null)
        {
            CanCancel = false
        };
        updateTask.Task = Task.Run(async () =>
        {
            using var cancellationTokenSource = new CancellationTokenSource();

            updateTask.OnProgress(0);
            updateTask.Description = "Retrieving update...";
            // An empty or null path means the download failed; DenyUpdate is then called and the
            // task ends with false.
            var setupPath = await updater.DownloadUpdateAsync(updateTask, cancellationTokenSource.Token);

            if (string.IsNullOrEmpty(setupPath))
            {
                updateTask.Description = "Failed to download update";
                updater.DenyUpdate();
                return false;
            }

            updateTask.Description = global::ELREVIA.Installer.WPF.Resources.AwaitingConfirmation;
            // Only an explicit true from the confirmation dialog continues; false or null denies
            // the update.
            if (await navigator.ShowDialogAsync("executable-information", global::ELREVIA.Installer.WPF.Resources.ConfirmationDialogTitle, executableHandlerProviders.GetExecutableInformation(setupPath)) != true)
            {
                updateTask.Description = string.Format(global::ELREVIA.Installer.WPF.Resources.UserDeniedStartOf0, setupPath);

                updater.DenyUpdate();
                return false;
            }

            updateTask.OnProgress(0);
            updateTask.Description = "Starting update...";
            // Write out command line args
            WriteStartupArgFile(hostEnvironment.ContentRootPath);
            // The argument file is written before StartUpdate so the next start of the executable
            // finds it and replays these arguments.
            var result = updater.StartUpdate(cancellationTokenSource.Token);
            if (result)
            {
                // close this instance without lifting mutex
                messenger.Send(new CloseAppMessage());
                return true;
            }
            updateTask.Description = "Failed to start update";

            updater.DenyUpdate();
            return false;
        });
        return updateTask;
    }

    /// <summary>
    /// Any exception while building or writing the file is swallowed, so a failure here does not
    /// stop the update.
    /// </summary>
    private static void WriteStartupArgFile(string contentRootPath)
    {
        try
        {
            List<string> args = [];
            // Index 0 is the program path and is skipped, matching the Skip(1) in the public
            // constructor.
            for (int argIndex = 1; argIndex < Environment.GetCommandLineArgs().Length; argIndex++)
            {
                var arg = Environment.GetCommandLineArgs()[argIndex];
                int equalsIndex = arg.IndexOf("=");
#pragma warning disable CA1416 // Validate platform compatibility
                int spaceIndex = arg.IndexOf(" ");
#pragma warning restore CA1416 // Validate platform compatibility
#pragma warning disable CA1416 // Validate platform compatibility
                var tempIndex = -1;
                // An '=' takes precedence: an argument with both '=' and a space is handled by the
                // value-quoting branch below, not quoted whole.
                if (equalsIndex > -1)
                {
                    tempIndex = equalsIndex;
                }
                else if (spaceIndex > -1)
                {
                    arg = "\"" + arg + "\"";
                }
#pragma warning restore CA1416 // Validate platform compatibility
                // A value after the first '=' is wrapped in quotes; without '=', an argument with a
                // space is quoted whole. For example, --location=C:\My Dir becomes --location="C:\My Dir".
                if (tempIndex != -1)
                {
                    // For --location=C:\My Dir, '=' is at index 10, so a quote goes in at 11 and
                    // another at the end.
                    arg = arg.Insert(tempIndex + 1, "\"");
                    arg = arg.Insert(arg.Length, "\"");
                }
                args.Add(arg);
                // The file is rewritten after each argument with the list so far, so the final
                // write holds all of them.
                string filePath = Path.Combine(contentRootPath, StartupArgFileName);
                File.WriteAllLines(filePath, args);
            }
        }
        catch { }
    }

    /// <summary>
    /// Only a true dialog result gives Yes; false or null gives No.
    /// </summary>
    private static async Task<UserChoice> GetUserChoice(INavigator navigatorService, IUpdater updater)
    {
        string title = global::ELREVIA.Installer.WPF.Resources.UpdateAvailable;

        return await navigatorService.ShowDialogAsync("self-update", title, updater.GetUpdateVersion()) == true ?
            UserChoice.Yes : UserChoice.No;
    }

    /// <summary>
    /// Keeps this instance alive until the other instance's mutex is free, checking every 200 ms.
    /// </summary>
    [ExcludeFromCodeCoverage]
    private async Task LockMutex()
    {
        // wait until other instance has released the mutex. This will keep the first instance alive until the update is completed
        while (SingleInstance.IsAlreadyRunning)
        {
            SingleInstance.WaitForMutex();
            await Task.Delay(200);
        }
    }


    /// <summary>
    /// Stops the services, disposes the single instance, then clears used directories with the file
    /// system resolved before the host stopped.
    /// </summary>
    [ExcludeFromCodeCoverage]
    protected override async void OnExit(ExitEventArgs e)
    {
        var fileSystem = _appServices?.GetService<System.IO.Abstractions.IFileSystem>();
        if (_appServices != null)
        {
            await _appServices.StopAsync();
        }

        SingleInstance?.Dispose();
        if (fileSystem != null)
        {
            IOUtils.ClearUsedDirectories(fileSystem);
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Looks for another process of the same executable running a view command on the same location
    /// and brings it to the front. The arguments must contain one starting with --location, since
    /// First throws otherwise.
    /// </summary>
    internal bool SwitchToRunningInstanceWithSameView(string[] args, IShellService shellService)
    {
        // internal method for unit testing
        var currentInstancePath = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
        var executableName = Path.GetFileName(currentInstancePath);
        var locationArg = args.First(x => x.StartsWith("--location", StringComparison.InvariantCultureIgnoreCase));
        var locationIndex = Array.IndexOf(args, locationArg);
        // Handles the split form: for ["view","--location","D:\P"] the next argument D:\P is used,
        // while --location=D:\P is kept whole.
        if (!locationArg.Contains('=') && locationIndex + 1 < args.Length)
        {
            locationArg = args[locationIndex + 1];
        }
        // Quotes are removed here and from the other command line below so quoting differences do
        // not block the match.
        var location = locationArg.Replace("\"", "");
        var currentProcessId = Environment.ProcessId;

        // Backslashes and apostrophes are escaped because the name goes inside a quoted WQL
        // string.
        var escapedExecutableName = executableName.Replace("\\", "\\\\").Replace("'", "\\'");
        SelectQuery selectQuery = new("Win32_Process", "Name='" + escapedExecutableName + "'");
        foreach (var managementObject in shellService.ExecuteManagementQuery(selectQuery))
        {
            // A missing ProcessId parses as -1, which the next check skips along with the current
            // process.
            int processId = int.Parse(managementObject.Property["ProcessId"].ToString() ?? "-1");
            if (currentProcessId != processId && processId != -1)
            {
                var commandLine = managementObject.Property["Commandline"]?.ToString();

                if (commandLine is not null)
                {
                    // Trace: "C:\A\i.exe" view --location=D:\P loses the path to give "" view ...,
                    // skipping to the first space leaves view --location=D:\P, and its first token
                    // is view.
                    var parameter = commandLine.Replace(managementObject.Property["ExecutablePath"]?.ToString() ?? string.Empty, "");
                    parameter = parameter[(parameter.IndexOf(" ", StringComparison.InvariantCultureIgnoreCase) + 1)..].TrimStart();
                    string otherCommand = parameter.Split(" ")[0];
                    bool commandIsView = otherCommand.Contains("view", StringComparison.InvariantCultureIgnoreCase);
                    bool locationIsCorrect = commandLine.Replace("\"", "").Contains(location, StringComparison.InvariantCultureIgnoreCase);

                    if (commandIsView && locationIsCorrect)
                    {
                        // Either using System.Diagnostics.Process (net core conform) or using ManagementObject (net framework compatible)
                        var process = shellService.GetProcessById(processId);
                        // Shutdown follows right after the other window is brought forward, so
                        // this instance ends.
                        shellService.BringToFront(process.Id);

                        Shutdown();
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// A customized SingleInstanceMutex name is used when present; a non-string value or no
    /// customization gives the default SingleInstance.
    /// </summary>
    internal static void ApplySingleInstanceCustomization(IServiceProvider appServices)
    {
        if (appServices.GetService(typeof(ICustomization)) is ICustomization customization  && customization.HasValue("App", "SingleInstanceMutex"))
        {
            var singleInstanceMutex = appServices.GetRequiredService<ICustomization>().GetValue("App", "SingleInstanceMutex") as string;
            SingleInstance = singleInstanceMutex == null ? new SingleInstance(WeakReferenceMessenger.Default) : new SingleInstance(WeakReferenceMessenger.Default, singleInstanceMutex);
        }
        else
        {
            SingleInstance = new SingleInstance(WeakReferenceMessenger.Default);
        }
    }

    private enum UserChoice
    {
        Yes,
        No
    }
}
