/*
 * Implements the --createInstallation command. It installs a product from a setup repository, or,
 * for an already installed modular product, adds a new additional folder to it.
 * CreateInstallationAsync resolves the channel, checks that the product is given either by
 * --productId or by six legacy options, and builds an IProductId from whichever form is used. A
 * matching local installation decides the path: modular ones go to CreateNewAdditionalFolder and
 * others are rejected. Otherwise the setup is fetched and locked, the destination folder checked,
 * the product installed, the setup unlocked and deleted, settings saved and the package manager
 * self-update run.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Filesystem;
using ELREVIA.Installer.Utils;
using Deployment.Repository;
using Deployment.Repository.Setup;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI;

/// <summary>
/// Create installation relevant command line arguments
/// </summary>
public sealed class CreateInstallationCommand : Command
{
    /// <summary>
    /// Installation target collection
    /// </summary>
    private readonly IInstallationTarget _installationTarget;

    /// <summary>
    /// Self updater Service used to download and update the package manager to the latest version.
    /// </summary>
    private readonly IPackageManagerSelfUpdater _packageManagerSelfUpdater;
    /// <summary>
    /// Setup Repository Provider
    /// </summary>
    private readonly ISetupRepositoryProvider _setupRepositoryProvider;
    /// <summary>
    /// Settings Provider
    /// </summary>
    private readonly ISettingsProvider _settingsProvider;
    /// <summary>
    /// Package Manager Service
    /// </summary>
    private readonly IPackageManagerService _packageManagerService;
    /// <summary>
    /// Installation providers
    /// </summary>
    private readonly IEnumerable<IInstallationProvider> _installationProviders;
    /// <summary>
    /// Lock file service
    /// </summary>
    private readonly ILockFileService _lockFileService;

    /// <summary>
    /// Constructor
    /// </summary>
    public CreateInstallationCommand(
        IInstallationTarget installationTarget,
        IPackageManagerService packageManagerService,
        IPackageManagerSelfUpdater packageManagerSelfUpdater,
        ISetupRepositoryProvider setupRepositoryProvider,
        ISettingsProvider settingsProvider,
        IEnumerable<IInstallationProvider> installationProviders, 
        ILockFileService lockFileService
    ) : base("--createInstallation", Resources.CreateInstallationDescription)
    {
        _installationTarget = installationTarget;
        _packageManagerService = packageManagerService;
        _packageManagerSelfUpdater = packageManagerSelfUpdater;
        _setupRepositoryProvider = setupRepositoryProvider;
        _settingsProvider = settingsProvider;
        _installationProviders = installationProviders;
        _lockFileService = lockFileService;

        // These option names must match the strings passed to ParseResult.ValueForOption and
        // HasOption in the handler and CheckArguments, since values are read by name rather than
        // bound to properties.
        AddOption(new ChannelOption());
        AddOption(new ChannelFileOption());
        AddOption(new Option<string>("--product", Resources.ProductOptionDescription));
        AddOption(new Option<string>("--generation", Resources.GenerationOptionDescription));
        AddOption(new Option<int>("--bit", Resources.BitOptionDescription));
        AddOption(new Option<int>("--patch", Resources.PatchOptionDescription));
        AddOption(new Option<int>("--hotfix", Resources.HotfixOptionDescription));
        AddOption(new Option<int>("--build", Resources.BuildOptionDescription));
        AddOption(new ProductIdOption());
        AddOption(new InstallationNameOption());
        AddOption(new DestinationFolderOption());
        AddOption(new InteractiveOption());
        AddOption(new UpdateModeOption());

        // Create installation
        Handler = CommandHandler.Create<CreateInstallationCommandParameters>(CreateInstallationAsync);
    }

    /// <summary>
    /// Create setup installation
    /// </summary>
    public async Task<int> CreateInstallationAsync(CreateInstallationCommandParameters args)
    {
        // Values are read directly from the parse result by option name.
        var channelOption = args.ParseResult.ValueForOption<string>("--channel");
        var channelFileOption = args.ParseResult.ValueForOption<FileInfo>("--channelFile");

        // A null channel signals a parse error and ends the command with -1 without printing
        // anything further here; an empty string means no channel was given.
        var channel = await Common.ParseChannel(channelOption, channelFileOption, args.Console);
        var productIdString = args.ParseResult.ValueForOption<string>("--productId");

        if (channel == null)
        {
            // error encountered
            return -1;
        }

        // An empty channel falls back to the globally stored SetupChannel; the same value is later
        // saved as both the setup and the add-on channel.
        if (channel.Length == 0)
        {
            channel = _settingsProvider.GetSettings(null).SetupChannel;
        }

        if (!CheckArguments(args.ParseResult, args.Console!, productIdString))
        {
            return -1;
        }

        // The product id is either parsed from --productId or, in the legacy form, built from a
        // SetupKey (product, generation, bit) plus patch, hotfix and build; CheckArguments has
        // already ensured that exactly one form is used.
        IProductId? productId;
        if (productIdString != null)
        {
            productId = _installationProviders.ParseProductId(productIdString);
            if (productId == null)
            {
                args.Console!.Error.Write(string.Format(Resources.CLIError_InvalidValueForOption_0_1, "--productId", productIdString));
                return -1;
            }
        }
        else
        {
            var optionsKey = new SetupKey
            {
                Bit = args.ParseResult.ValueForOption<int>("--bit"),
                Generation = args.ParseResult.ValueForOption<string>("--generation"),
                Product = args.ParseResult.ValueForOption<string>("--product")
            };

            // A null product key means the product, generation and bit combination could not be
            // resolved by the providers.
            var productKey = _installationProviders.GetProductKey(optionsKey);
            if (productKey == null)
            {
                args.Console!.Error.Write(Resources.ProductKeyNotParsed);
                return -1;
            }

            var productVersion = _installationProviders.GetProductVersion(productKey,
                args.ParseResult.ValueForOption<int>("--patch"),
                args.ParseResult.ValueForOption<int>("--hotfix"),
                args.ParseResult.ValueForOption<int>("--build"),
                "");
            productId = _installationProviders.GetProductId(productKey, productVersion);
        }

        var installationName = args.ParseResult.ValueForOption<string>("--installationName");
        var destinationFolder = args.ParseResult.ValueForOption<string>("--destinationFolder");
        var interactive = args.ParseResult.ValueForOption<bool>("--interactive");
        var updateMode = args.ParseResult.ValueForOption<UpdateMode.Mode>("--updateMode");

        // Existing installations are matched by product id equality; a match leads either to a new
        // folder (modular) or to an error (not modular).
        var targetInstallation = _installationTarget.GetLocalInstallations().FirstOrDefault(inst => inst.ProductId.Equals(productId));

        if (targetInstallation?.ProductId.IsModular == true)
        {
            return await CreateNewAdditionalFolder(targetInstallation, installationName, updateMode, args.Console);
        }

        if (targetInstallation != null)
        {
            args.Console!.Error.Write(Resources.InstallationAlreadyExistsError);
            return -1;
        }

        // When the product id yields no setup id itself, one is built from its parts:
        // Version.Major becomes Patch, Minor becomes Hotfix and Build stays Build, so version
        // 3.1.7 gives patch 3, hotfix 1, build 7, plus the version annotation.
        if (!productId.GetSetupId(out var artifactId))
        {
            var setupKey = new SetupKey
            {
                Generation = productId.Generation.ToString(),
                Bit = productId.Bit,
                Product = productId.ProductName
            };

            var setupVersion = new SetupVersion()
            {
                Patch = productId.Version.Major, Hotfix = productId.Version.Minor,
                Build = productId.Version.Build, Annotation = productId.VersionAnnotation
            };

            artifactId = new SetupId(setupKey, setupVersion
            );
        }

        // The repository is looked up by channel name; an unknown channel yields null and stops
        // before anything is downloaded.
        var setupRepository = _setupRepositoryProvider[channel];
        if (setupRepository == null)
        {
            args.Console!.Error.Write(string.Format(Resources.Channel0NotKnown, channel));
            return -1;
        }

        var setup = await GetSetup(setupRepository, artifactId);

        // Only -1 aborts; 0 (nothing to create or already present) and 1 (created) both continue.
        if (CheckDestinationFolder(out var destinationFolderPath, destinationFolder, interactive, args.Console!) == -1)
        {
            return -1;
        }

        // Passes !interactive and the product's modular flag; the remaining boolean arguments are
        // fixed for this command.
        var installationSuccessful = await _installationTarget.InstallAsync(setup,
            productId,
            productId.IsModular,
            destinationFolderPath,
            installationName,
            !interactive,
            false,
            false,
            true
        );

        // The setup file is unlocked and deleted whether or not the installation succeeded.
        _lockFileService.Unlock(setup);
        await FileUtils.DeleteFile(setup);


        // Installations are listed again to get the newly installed one; it is null when none
        // matches, and UpdateSettings then does nothing.
        var installedInstallation =
            _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.ProductId.Equals(productId));

        UpdateSettings(installedInstallation, channel!, updateMode);

        // Success needs both the install result and completion of the package manager self-update
        // for the new installation; && means the self-update runs only after a successful install.
        if (installationSuccessful &&
            await _packageManagerSelfUpdater.UpdatePackageManager(new[] { installedInstallation! })
                .WhenAllCompleted())
        {
            return 0;
        }

        return -1;
    }

    /// <summary>
    /// Gets the setup path from the repository provider and locks the file only if it exists on
    /// disk; the caller unlocks it after installing.
    /// </summary>
    private async Task<string> GetSetup(ISetupRepository setupRepository, ArtifactId<SetupKey, SetupVersion> artifactId)
    {
        var setup = await _setupRepositoryProvider.GetSetup(setupRepository, artifactId);
        if (File.Exists(setup))
        {
            _lockFileService.Lock(setup);
        }
        return setup;
    }

    /// <summary>
    /// Turns the destination into a full path, with relative input resolved by DirectoryInfo, and
    /// creates it when needed. It returns 0 when there is no folder, the run is interactive, or the
    /// folder already exists. It returns 1 after creating the folder, and -1 if creation throws,
    /// after writing an error.
    /// </summary>
    private int CheckDestinationFolder(out string? destinationFolderPath, string? destinationFolder, bool interactive, IConsole? console)
    {
        destinationFolderPath =
            !string.IsNullOrWhiteSpace(destinationFolder)
                ? new DirectoryInfo(destinationFolder).FullName
                : null;

        if (destinationFolderPath == null || interactive)
        {
            return 0;
        }

        if (Directory.Exists(destinationFolderPath))
        {
            return 0;
        }

        try
        {
            Directory.CreateDirectory(destinationFolderPath);
        }
        catch
        {
            console!.Error.Write(string.Format(Resources.Directory0CouldNotBeCreated, destinationFolderPath));
            return -1;
        }

        return 1;
    }

    /// <summary>
    /// Saves the channel as both add-on and setup channel, plus the update mode, under the
    /// installation's key, creating the entry when absent. It also sets the update mode on the
    /// in-memory Settings of the installation that is then passed to the self-updater.
    /// </summary>
    private void UpdateSettings(Installation? installedInstallation, string channel, UpdateMode.Mode updateMode)
    {
        if (installedInstallation == null)
        {
            return;
        }

        _settingsProvider.UpdateSettings(s =>
        {
            if (!s.Installations.TryGetValue(installedInstallation.Info.Key(), out var installationSettings))
            {
                s.Installations[installedInstallation.Info.Key()] = new InstallationSettings()
                    { AddOnChannel = channel, SetupChannel = channel, UpdateMode = updateMode };
            }
            else
            {
                installationSettings.AddOnChannel = channel;
                installationSettings.SetupChannel = channel;
                installationSettings.UpdateMode = updateMode;
            }

            return true;
        }, installedInstallation.Info);

        installedInstallation.Settings.UpdateMode = updateMode;
    }

    /// <summary>
    /// Requires the product in exactly one form. Without --productId, all six of --product,
    /// --generation, --bit, --patch, --hotfix and --build are required; with --productId, none of
    /// them may appear. For example, --productId with --bit 64 is rejected, and so is the legacy
    /// form without --build. Errors go to the console and false is returned.
    /// </summary>
    private static bool CheckArguments(ParseResult parseResult, IConsole console, string? productIdString)
    {
        var message =
            "--product, --generation, --bit, --patch, --hotfix, --build";

        if (productIdString == null) //old manner
        {
            var oldManner =
                parseResult.HasOption("--product") &&
                parseResult.HasOption("--generation") &&
                parseResult.HasOption("--bit") &&
                parseResult.HasOption("--patch") &&
                parseResult.HasOption("--hotfix") &&
                parseResult.HasOption("--build");

            if (!oldManner)
            {
                console.Error.Write(string.Format(Resources.IfNotOption_0_Then_1_Multi, "--productId", message));
                return false;
            }
        }
        else //new manner
        {
            var newManner =
                parseResult.HasOption("--product") ||
                parseResult.HasOption("--generation") ||
                parseResult.HasOption("--bit") ||
                parseResult.HasOption("--patch") ||
                parseResult.HasOption("--hotfix") ||
                parseResult.HasOption("--build");

            if (newManner)
            {
                console.Error.Write(string.Format(Resources.IfOption_0_ThenNot_1_Multi, "--productId", message));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds a new named folder to an existing modular installation. A missing name becomes the
    /// first free Default-N under the installation's additional folders path, e.g. Default-2 when
    /// Default-1 already exists. The installation is migrated to additional folders first; a failed
    /// migration or a null result from CreateInstallationFolder returns -1.
    /// </summary>
    private async Task<int> CreateNewAdditionalFolder(Installation targetInstallation,
        string? installationName,
        UpdateMode.Mode updateMode,
        IConsole? console)
    {
        if (string.IsNullOrEmpty(installationName))
        {
            var i = 1;
            do
            {
                installationName = $"Default-{i++}";
            } while (Directory.Exists(Path.Combine(targetInstallation.Info.AdditionalFoldersPath(), installationName)));
        }

        var migrated = await _packageManagerService.MigrateToAdditionalFolder(targetInstallation);
        if (!migrated)
        {
            console!.Error.Write(Resources.MigrationFailed);
            return -1;
        }

        // The name is trimmed before use, both for the copied installation and for the new folder.
        targetInstallation = Installation.FromEssentials(targetInstallation, installationName.Trim());

        var additionalFolderInstallation =
            await targetInstallation.CreateInstallationFolder(installationName.Trim(), _packageManagerService);

        if (additionalFolderInstallation != null)
        {
            // Settings for the new folder copy the channels from its own Settings; a new entry
            // stores empty strings for null channels, while an existing entry takes the values as
            // they are, null included.
            _settingsProvider.UpdateSettings(s =>
            {
                if (!s.Installations.TryGetValue(additionalFolderInstallation.Info.Key(), out var installationSettings))
                {
                    s.Installations[additionalFolderInstallation.Info.Key()] = new InstallationSettings()
                    {
                        AddOnChannel = additionalFolderInstallation.Settings.AddOnChannel ?? "",
                        SetupChannel = additionalFolderInstallation.Settings.SetupChannel ?? "",
                        UpdateMode = updateMode
                    };
                }
                else
                {
                    installationSettings.AddOnChannel = additionalFolderInstallation.Settings.AddOnChannel;
                    installationSettings.SetupChannel = additionalFolderInstallation.Settings.SetupChannel;
                    installationSettings.UpdateMode = updateMode;
                }

                return true;
            }, additionalFolderInstallation.Info);
        }
        else
        {
            console!.Error.Write(Resources.InstallationAlreadyExistsError);
            return -1;
        }

        // Success is reported on standard output and returns 0.
        console!.Out.Write(Resources.TargetDirectoryCreated);
        return 0;
    }
}

/// <summary>
/// Command input model
/// </summary>
public sealed class CreateInstallationCommandParameters
{
    /// <summary>
    /// Active command line parse result
    /// </summary>
    public ParseResult ParseResult { get; set; } = null!;
    /// <summary>
    /// Console
    /// </summary>
    public IConsole? Console { get; set; }
}
