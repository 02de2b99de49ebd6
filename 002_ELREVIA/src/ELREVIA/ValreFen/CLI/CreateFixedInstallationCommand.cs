/*
 * Implements the --createFixedInstallation command: it validates the command-line options,
 * resolves channels, a product id and an install parameter set, then hands them to the installer
 * service. The handler CreateFixedInstallationAsync first parses the add-on and setup channels. It
 * parses plugins only when no installation configuration file is given, and runs HandleErrors
 * before anything else is built. PrepareArguments then turns the options, or the imported
 * configuration, into a FixedInstallationParameter and may create the destination folder.
 * PerformInstallation runs the install and turns any exception into an error message; the exit
 * code is 0 on success and -1 on failure, while PrepareArguments signals success internally with
 * 1.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ELREVIA.Installer;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

/// <summary>
/// Fixed-installation relevant command line arguments
/// </summary>
public sealed class CreateFixedInstallationCommand : Command
{
    /// <summary>
    /// Injected services are kept for every invocation; in this class _installationProviders is
    /// used only to parse product ids from version strings.
    /// </summary>
    private readonly IInstallerService _installerService;
    private readonly ISettingsProvider _settingsProvider;
    private readonly IEnumerable<IInstallationProvider> _installationProviders;
    private readonly IInstallationImportExport _importExport;
    private readonly ILogger<CreateFixedInstallationCommand> _logger;

    /// <summary>
    /// Constructor
    /// </summary>
    public CreateFixedInstallationCommand(
        IInstallerService installerService,
        ISettingsProvider settingsProvider,
        IEnumerable<IInstallationProvider> installationProviders,
        IInstallationImportExport importExport,
        ILogger<CreateFixedInstallationCommand> logger
    ) : base("--createFixedInstallation", Resources.CreateFixedInstallationSwitchDescription)
    {
        _installerService = installerService;
        _settingsProvider = settingsProvider;
        _installationProviders = installationProviders;
        _importExport = importExport;
        _logger = logger;

        // System.CommandLine binds these options by name onto the matching properties of
        // CreateFixedInstallationCommandParameters when the handler runs, and it also fills the
        // Console property; --bit has no option class of its own and is declared inline as an int
        // option.
        AddOption(new SetupVersionOption());
        AddOption(new ChannelFileOption());
        AddOption(new ChannelOption());
        AddOption(new PluginsOption());
        AddOption(new PluginFileOption());
        AddOption(new DestinationFolderOption());
        AddOption(new InstallationNameOption());
        AddOption(new StartArgsOption());
        AddOption(new Option<int>("--bit", Resources.BitOptionDescription));
        AddOption(new InteractiveOption());
        AddOption(new UpdateModeOption());
        AddOption(new UpdatePackagesOption());
        AddOption(new PackageFileOption());
        AddOption(new PackagesOption());
        AddOption(new AddOnChannelOption());
        AddOption(new SetupChannelOption());
        AddOption(new InstallReferencesOption());
        AddOption(new InstallationConfigurationOption());

        // Create fixed installation
        Handler = CommandHandler.Create<CreateFixedInstallationCommandParameters>(CreateFixedInstallationAsync);
    }

    /// <summary>
    /// Command input model
    /// </summary>
    public sealed class CreateFixedInstallationCommandParameters
    {
        /// <summary>
        /// Setup version
        /// </summary>
        public string? Version { get; set; }

        /// <summary>
        /// Channel for both the addon and the setup repository
        /// </summary>
        public string? Channel { get; set; }

        /// <summary>
        /// Import the channel for both repositories
        /// </summary>
        public FileInfo? ChannelFile { get; set; }

        /// <summary>
        /// Installed plugins
        /// </summary>
        public string? Plugins { get; set; }

        /// <summary>
        /// File listing installed plugins
        /// </summary>
        public FileInfo? PluginFile { get; set; }

        /// <summary>
        /// Destination folder
        /// </summary>
        public DirectoryInfo? DestinationFolder { get; set; }

        /// <summary>
        /// Installation name
        /// </summary>
        public string? InstallationName { get; set; }

        /// <summary>
        /// Start arguments
        /// </summary>
        public string? StartArgs { get; set; }

        /// <summary>
        /// System bit version (32 or 64)
        /// </summary>
        public int? Bit { get; set; }

        /// <summary>
        /// Whether the installation should be interactive
        /// </summary>
        public bool Interactive { get; set; }

        /// <summary>
        /// The console
        /// </summary>
        public IConsole? Console { get; set; }

        /// <summary>
        /// Whether the installation should update its packages
        /// </summary>
        public bool UpdatePackages { get; set; }

        /// <summary>
        /// Update behavior of the installation
        /// </summary>
        public UpdateMode.Mode UpdateMode { get; set; }

        /// <summary>
        /// String containing the additional packages to install in json form.
        /// </summary>
        public string? Packages { get; set; }

        /// <summary>
        /// Json file containing the additional packages to install.
        /// </summary>
        public FileInfo? PackageFile { get; set; }

        /// <summary>
        /// Channel for the addon repository.
        /// </summary>
        public string? AddOnChannel { get; set; }

        /// <summary>
        /// Channel for the setup repository
        /// </summary>
        public string? SetupChannel { get; set; }

        /// <summary>
        /// Whether to install referenced packages automatically
        /// </summary>
        public bool InstallReferences { get; set; }

        /// <summary>
        /// JSON configuration file containing <see cref="InstallationConfiguration"/>
        /// </summary>
        public FileInfo? InstallationConfiguration { get; set; }
    }

    /// <summary>
    /// Command handler. Both channels are parsed before validation, but the method returns -1 only
    /// after HandleErrors has also run. Otherwise it returns the result of PerformInstallation.
    /// </summary>
    private async Task<int> CreateFixedInstallationAsync(CreateFixedInstallationCommandParameters args)
    {
        // The add-on channel combines the shared --channel, --addOnChannel and --channelFile;
        // Item1 is the success flag and Item2 is the channel text on success or the error message
        // on failure.
        var addOnChannelParse = await Common.ParseMultipleChannel(
            args.Channel, args.AddOnChannel, args.ChannelFile, args.Console);

        // Same parsing for the setup repository, with --setupChannel as the specific value.
        var setupChannelParse = await Common.ParseMultipleChannel(
            args.Channel, args.SetupChannel, args.ChannelFile, args.Console);

        // The channel error is only recorded here; the early return comes after HandleErrors.
        var hasChannelError = !addOnChannelParse.Item1 || !setupChannelParse.Item1;
        if (hasChannelError)
        {
            args.Console!.Error.WriteLine(addOnChannelParse.Item2);
        }

        // Stays null when an installation configuration file is used, because the configuration
        // supplies the packages; HandleErrors reads this null when deciding whether enough input
        // was given.
        IEnumerable<GuidAndVersion>? plugins = null;

        if (args.InstallationConfiguration == null)
        {
            plugins = await Common.ParsePlugins(args.Plugins, args.PluginFile,
                args.Console, _logger, args.Packages, args.PackageFile);
        }

        if (HandleErrors(args, plugins) == -1 || hasChannelError)
        {
            return -1;
        }

        var addOnChannel = addOnChannelParse.Item2;
        var setupChannel = setupChannelParse.Item2;

        // A missing or empty channel falls back to the global settings, e.g. no --channel and no
        // --addOnChannel uses the stored AddOnChannel.
        if (string.IsNullOrEmpty(addOnChannel))
        {
            addOnChannel = _settingsProvider.GetSettings(null).AddOnChannel;
        }

        if (string.IsNullOrEmpty(setupChannel))
        {
            setupChannel = _settingsProvider.GetSettings(null).SetupChannel;
        }

        // exitCode is -1 when the product id cannot be resolved or the destination folder cannot
        // be created; installParameter is then null and is not passed on.
        var installParameter = PrepareArguments(args, plugins, addOnChannel, setupChannel, out var productId, out var exitCode);

        if (exitCode == -1)
        {
            return -1;
        }

        var result = await PerformInstallation(installParameter, productId, args.Console!);
        return result;
    }

    /// <summary>
    /// Builds the FixedInstallationParameter. The product id comes from --version or, when a
    /// configuration file is given, from the configuration's Version, which is parsed second and
    /// replaces it. exitCode starts at 1 for success and is set to -1 together with a null return
    /// on failure.
    /// </summary>
    private FixedInstallationParameter? PrepareArguments(CreateFixedInstallationCommandParameters args, IEnumerable<GuidAndVersion>? plugins,
        string addOnChannel,
        string setupChannel, out IProductId? productId, out int exitCode)
    {
        productId = null;
        exitCode = 1;

        InstallationConfiguration? configuration = null;
        if (args.Version != null)
        {
            productId = _installationProviders.ParseProductId(args.Version);
        }

        if (args.InstallationConfiguration != null)
        {
            configuration = _importExport.ImportInstallationConfiguration(args.InstallationConfiguration.FullName);
            productId = _installationProviders.ParseProductId(configuration.Version);

            if (productId == null)
            {
                exitCode = Fail(args.Console, string.Format(Resources.CouldNotParseProductId, configuration.Version));
                return null;
            }
        }

        // Reached without a configuration when --version is missing or could not be parsed.
        if (productId == null)
        {
            exitCode = Fail(args.Console, string.Format(Resources.CLIError_InvalidValueForOption_0_1, "--version", args.Version));
            return null;
        }

        UpdateMode.Mode updateMode = args.UpdateMode;
        var updatePackages = args.UpdatePackages;

        // An explicit --bit wins, otherwise the product id's bit is used, and 0 from either source
        // becomes 64; e.g. no --bit with productId.Bit 32 gives 32, while --bit 0 gives 64. The
        // number is then cast directly to Architecture.
        var bit = args.Bit ?? productId.Bit;
        if (bit == 0)
        {
            bit = 64;
        }

        var parameter = new FixedInstallationParameter(productId, addOnChannel, setupChannel, plugins)
        {
            InstallationName = args.InstallationName,
            Architecture = (Architecture)bit,
            StartArgs = args.StartArgs,
            UpdateMode = updateMode,
            UseNewestCompatibleVersions = updatePackages,
            InstallReferences = args.InstallReferences
        };

        // Additional packages come from exactly one source, checked in the order --packageFile,
        // then the --packages JSON, then the configuration's Packages; once one is present the
        // later ones are ignored.
        IEnumerable<PackageInfo> packages = System.Array.Empty<PackageInfo>();

        // SemanticVersionConverter is registered so version values in the --packages JSON are read
        // through it.
        var serializerSettings = new JsonSerializerSettings
        {
            Converters = new JsonConverter[] { new SemanticVersionConverter() }
        };
        //add any additional package specified with '--packages' (package manager add-on) or '--packageFile'

        if (args.PackageFile != null)
        {
            packages = _importExport.ImportAddOnConfiguration(args.PackageFile.FullName);
        }
        else if (args.Packages != null)
        {
            packages = JsonConvert.DeserializeObject<IEnumerable<PackageInfo>>(args.Packages, serializerSettings);
        }
        else if (args.InstallationConfiguration != null)
        {
            // Each configuration entry is mapped to a PackageInfo from its key, its version and
            // the key's Id2.
            packages = configuration!.Packages
                .Select(r => new PackageInfo(r.Key, r.Version, r.Key.Id2));
        }


        // An empty result leaves parameter.Packages unassigned rather than setting an empty
        // sequence.
        if (packages.Any())
        {
            parameter.Packages = packages;
        }

        // Non-interactive runs call SetSilentInstall with the destination folder path, which is
        // null when no folder was given.
        if (!args.Interactive)
        {
            parameter.SetSilentInstall(args.DestinationFolder?.FullName);
        }

        // The folder is created only for non-interactive runs that name a folder that does not
        // exist yet; every other case returns the parameter unchanged.
        if (args.DestinationFolder?.FullName == null || args.Interactive || Directory.Exists(args.DestinationFolder.FullName))
        {
            return parameter;
        }

        // Any exception from creating the folder is written to the error stream and turns into
        // exitCode -1 with a null result.
        try
        {
            Directory.CreateDirectory(args.DestinationFolder.FullName);
        }
        catch
        {
            args.Console!.Error.Write(string.Format(Resources.Directory0CouldNotBeCreated, args.DestinationFolder.FullName));
            exitCode = -1;
            return null;
        }

        return parameter;
    }

    /// <summary>
    /// Checks option combinations and returns -1 at the first conflict (with a message through
    /// Fail) or 1 when all rules pass. The rules, in order: non-interactive runs need both
    /// --destinationFolder and --installationName; package options exclude a plugin list; a
    /// configuration file excludes --version, --packages, --packageFile, --bit, --plugins and
    /// --pluginFile; and without a configuration, some source of input is required.
    /// </summary>
    private static int HandleErrors(CreateFixedInstallationCommandParameters args, IEnumerable<GuidAndVersion>? plugins)
    {
        if (args.DestinationFolder == null || string.IsNullOrEmpty(args.InstallationName))
        {
            // destinationFolder and installationName are optional, but only if running in interactive mode
            if (!args.Interactive)
            {
                return Fail(args.Console,
                    string.Format(Resources.IfNot0Then1And2, "--interactive", "--destinationFolder", "--installationName"));
            }
        }

        if (args.Packages != null || args.PackageFile != null)
        {
            if (plugins != null)
            {
                return Fail(args.Console,
                    string.Format(Resources.IfOption_0_ThenNot_1_Multi, "--packages,--packageFile", "--plugins, --pluginFile"));
            }
        }

        if (args.InstallationConfiguration != null)
        {
            if (args.Version != null || args.Packages != null || args.PackageFile != null || args.Bit.HasValue ||
                args.Plugins != null || args.PluginFile != null)
            {
                return Fail(args.Console,
                    string.Format(Resources.IfOption_0_ThenNot_1_Multi, args.InstallationConfiguration,
                        $"{args.Version} {args.Packages} {args.PackageFile} {args.Bit} {args.Plugins} {args.PluginFile}"));
            }
        }

        // Because && binds tighter than ||, this fails when --version is missing, or when there
        // are no plugins, no --packages and no --packageFile. It writes no message, e.g. --version
        // alone returns -1 silently.
        if (args.InstallationConfiguration == null && (args.Version == null || plugins == null && args.Packages == null && args.PackageFile == null))
        {
            return Fail();
        }

        return 1;
    }

    /// <summary>
    /// Writes to the error stream only when both a console and a non-empty message are given. It
    /// always returns -1, so callers can return or assign its result directly.
    /// </summary>
    private static int Fail(IConsole? console = null, string? message = null)
    {
        if (console != null && !string.IsNullOrEmpty(message))
        {
            console.Error.WriteLine(message);
        }

        return -1;
    }

    /// <summary>
    /// Runs the installer and maps the outcome to 0, or to -1 for any exception. The console gets
    /// only the formatted failure line with the product id and exception message. The stack trace
    /// is appended afterwards, so only the logged error includes it.
    /// </summary>
    private async Task<int> PerformInstallation(FixedInstallationParameter parameter, IProductId productId, IConsole console)
    {
        try
        {
            await _installerService.CreateFixedInstallationAsync(parameter);
        }
        catch (Exception e)
        {
            StringBuilder message = new StringBuilder();
            message.AppendLine(string.Format(Resources.Error_FailedCreateInstallation_0_WithError_1, productId, e.Message));
            console.Error.Write(message.ToString());
            message.AppendLine();
            message.AppendLine(e.StackTrace);
            _logger.LogError(message.ToString());
            return -1;
        }

        return 0;
    }
}
