using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;
using System.Threading.Tasks;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Search.Package.SearchCriteria;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.Extensions.Logging;
using Resources = ValreFen.CLI.Resources;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command that builds a new installation from requested add-on types and exits with 0 on
    /// success or -1 after writing an error to the console.
    /// </summary>
    public sealed class CreateSuitableInstallationCommand : Command
    {
        
        #region CTors
        
        public CreateSuitableInstallationCommand(IInstallerService installerService, ISettingsProvider settingsProvider, ISetupRepositoryProvider setupRepositoryProvider, IPackageRepositoryProvider packageRepositoryProvider, ILogger<CreateSuitableInstallationCommand> logger)
        : base("--createSuitableInstallation", Resources.CreateSuitableInstallationSwitchDescription)
        {
            _installerService = installerService;
            _settingsProvider = settingsProvider;
            _setupRepositoryProvider = setupRepositoryProvider;
            _packageRepositoryProvider = packageRepositoryProvider;
            _logger = logger;
            
            //options
            AddOption(new TypesOption());
            AddOption(new TypeFileOption());
            AddOption(new StartArgsOption());
            AddOption(new ChannelOption());
            AddOption(new ChannelFileOption());
            AddOption(new InstallationNameOption());
            AddOption(new DestinationFolderOption());
            AddOption(new Option<int>("--bit", Resources.BitOptionDescription));
            AddOption(new InteractiveOption());
            AddOption(new UpdateModeOption());
            AddOption(new UpdatePackagesOption());
            AddOption(new AddOnChannelOption());
            AddOption(new SetupChannelOption());
            AddOption(new InstallReferencesOption());
            AddOption(new ProductOption());

            // The handler binds parsed options to the parameters object by name, so each option's
            // name must match a property of CreateSuitableInstallationCommandParameters, and
            // Console is filled in by the framework.
            Handler = CommandHandler.Create<CreateSuitableInstallationCommandParameters>(CreateSuitableInstallationAsync);
        }
        #endregion CTors

        #region public methods

        public async Task<int> CreateSuitableInstallationAsync(CreateSuitableInstallationCommandParameters args)
        {
            var types = await Common.ParseTypes(args.Types, args.TypeFile, args.Console, _logger);
            var destinationFolder = args.DestinationFolder;
            var installationName = args.InstallationName;
            var interactive = args.Interactive;
            var startArgs = args.StartArgs;
            var bit = args.Bit;
            var updateMode = args.UpdateMode;
            var updatePackages = args.UpdatePackages;
            var installReferences = args.InstallReferences;
            var product = args.Product;
            if (HandleErrors(args, types, out string addOnChannel, out string setupChannel) == -1)
            {
                return -1;
            }

            // The channels come from HandleErrors, which has already swapped any empty value for
            // the one in the user's settings.
            var newParameter = new NewInstallationParameter(types, addOnChannel, setupChannel)
            {
                InstallationName = installationName,
                ProjectPath = null,
                StartArgs = startArgs,
                Architecture = (Architecture)(bit ?? 64),
                UpdateMode = updateMode,
                UseNewestCompatibleVersions = updatePackages,
                InstallReferences = installReferences,
                Product = product
            };

            if (!interactive)
            {
                // HandleErrors has already returned -1 when not interactive and the folder is
                // null, so FullName is never read on null here.
                newParameter.SetSilentInstall(destinationFolder.FullName);
            }

            // Only interactive runs with a known folder create it up front; silent runs leave the
            // folder to the installer service.
            if (!string.IsNullOrEmpty(newParameter.DestinationFolder) &&
                !newParameter.Silent && 
                !Directory.Exists(newParameter.DestinationFolder))
            {
                try
                {
                    Directory.CreateDirectory(newParameter.DestinationFolder);
                }
                catch
                {
                    // Any failure to create the folder, whatever the exception, ends the command
                    // with -1 before the installer is called.
                    args.Console.Error.WriteLine(string.Format(Resources.Directory0CouldNotBeCreated, newParameter.DestinationFolder));
                    return -1;
                }
            }

            // Reaching this line means the channel checks passed and the folder, if any, exists.
            await _installerService.CreateNewSuitableInstallationAsync(newParameter);
            return 0;
        }
        #endregion public methods
        
        #region private methods

        /// <summary>
        /// Checks the options and resolves both channels, returning -1 on the first blocking error;
        /// all messages go to the error stream. The out channels are only usable when 0 is
        /// returned.
        /// </summary>
        private int HandleErrors(CreateSuitableInstallationCommandParameters args, IEnumerable<GuidAndVersion> types, out string addOnChannel, out string setupChannel)
        {
            (bool addOnValid, addOnChannel) = Common.ParseMultipleChannel(args.Channel, args.AddOnChannel, args.ChannelFile, args.Console).Result;
            (bool setupValid, setupChannel) = Common.ParseMultipleChannel(args.Channel, args.SetupChannel, args.ChannelFile, args.Console).Result;
            // Either parse failing is reported as the --channel/--channelFile conflict, since both
            // calls read the same two sources.
            var parseChannelError = !addOnValid || !setupValid;
            if (parseChannelError)
            {
                args.Console.Error.WriteLine(string.Format(Resources.SwitchesMutualExclusiveError, "--channel", "--channelFile"));
            }
            
            // A silent install needs both a folder and a name; an interactive one may leave either
            // for the user to fill in.
            if (args.DestinationFolder == null || string.IsNullOrEmpty(args.InstallationName))
            {
                if (!args.Interactive)
                {
                    args.Console.Error.WriteLine(string.Format(Resources.IfNot0Then1And2, "--interactive", "--destinationFolder", "--installationName"));
                    return -1;
                }
            }

            // A channel error returns only here, after the folder check, so both problems can be
            // reported in one run. A null type list means parsing failed and was reported by
            // ParseTypes.
            if (types == null || parseChannelError)
            {
                return -1;
            }

            // An empty setup channel falls back to the one in the user's settings before the
            // repository lookup.
            if (string.IsNullOrEmpty(setupChannel))
            {
                setupChannel = _settingsProvider.GetSettings().SetupChannel;
            }

            var setupRepository = _setupRepositoryProvider[setupChannel];

            // The indexer gives null for an unknown channel; the name is printed so the user sees
            // which fallback or input was tried.
            if (setupRepository is null)
            {
                args.Console.Error.WriteLine(string.Format(Resources.Repository_0_DoesNotExist, setupChannel));
                return -1;
            }

            // The add-on channel falls back to settings only after the setup repository has been
            // found, so a bad setup channel is the one reported first.
            if (string.IsNullOrEmpty(addOnChannel))
            {
                addOnChannel = _settingsProvider.GetSettings().AddOnChannel;
            }

            var packageRepository = _packageRepositoryProvider[addOnChannel];

            if (packageRepository is null)
            {
                args.Console.Error.WriteLine(string.Format(Resources.Repository_0_DoesNotExist, addOnChannel));
                return -1;
            }

            return 0;
        }
        #endregion private methods

        #region private fields

        private readonly IInstallerService _installerService;
        private readonly ISettingsProvider _settingsProvider;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly ISetupRepositoryProvider _setupRepositoryProvider;
        private readonly ILogger _logger;
        #endregion private fields

    }

    /// <summary>
    /// Bound by name from the command's options; adding an option needs a property with a matching
    /// name here.
    /// </summary>
    public sealed class CreateSuitableInstallationCommandParameters
    {
        /// <summary>
        /// ELREVIA version type the user wants to install with. Required if ELREVIA setup channel is missing in repository or if user wants a slim deployment image.
        /// </summary>
        public string Types { get; set; }
        /// <summary>
        /// File containing types
        /// </summary>
        public FileInfo TypeFile { get; set; }
        /// <summary>
        /// When creating a new installation a list of command line parameters that ELREVIA receives when first started. 
        /// Command line arguments must be enclosed in quotation marks "", while different arguments are separated by spaces.
        /// </summary>
        public string StartArgs { get; set; }
        /// <summary>
        /// PackageRepository containing addOn Packages.
        /// </summary>
        public string Channel { get; set; } 
        /// <summary>
        /// File containing multiple channels. 
        /// Must contain channels seperated by line breaks
        /// Example:
        /// V3.5.19
        /// Test
        /// </summary>
        public FileInfo ChannelFile { get; set; }
        /// <summary>
        /// The name in the Windows registry uninstall list of the new installation.
        /// </summary>
        public string InstallationName { get; set; }
        /// <summary>
        /// The destination folder of the new installation.
        /// If left blank ELREVIA Installer will suggest a default destination folder during the installation but requires the user to verify the destination folder.
        /// </summary>
        public DirectoryInfo DestinationFolder { get; set; }
        /// <summary>
        /// Either 32 or 64. Will install 64-bit ELREVIA by default.
        /// </summary>
        public int? Bit { get; set; }
        /// <summary>
        /// If set to "true" the setup provides a graphical user interface where the user has to accept the license agreement and the user can check additional download options.
        /// If set to "false" the ELREVIA installer runs in silent install mode. In this mode, the Installer runs without displaying a graphical interface, 
        /// which is suitable for automated or scripted installations. If 'false' the '--destinationFolder' parameter is required. If 'true', it is recommended.
        /// </summary>
        public bool Interactive { get; set; }
        /// <summary>
        /// Determines how installed packages needed by the newInstallation should be handled. The default value is 'KeepVersion'.
        /// </summary>
        public UpdateMode.Mode UpdateMode { get; set; }
        /// <summary>
        /// If set to 'true' use newest compatible versions of addOn packages available in the AddOn channel instead of newest installed versions comptatible with the target installation.
        /// This switch is useful if there are newer packages in the channel that were never updated in the chosen target installation.
        /// </summary>
        public bool UpdatePackages { get; set; }
        /// <summary>
        /// The channel of the addOn package repository. Defaults to 'Latest' or the channel configured in ELREVIA Installer settings.
        /// </summary>
        public string AddOnChannel { get; set; }
        /// <summary>
        /// The channel of the Setup repository. Defaults to 'Latest' or the channel configured in ELREVIA Installer settings.
        /// </summary>
        public string SetupChannel { get; set; }
        /// <summary>
        /// If set to 'true' link packages needed by ELREVIA via reference .package.reference.xml. Can save disk space if used together with Setup channel "V3.5.SP19Patch1LowSpace"
        /// </summary>
        public bool InstallReferences { get; set; }
        /// <summary>
        /// Supplied by System.CommandLine at invocation and used for all error output.
        /// </summary>
        public IConsole Console { get; set; }

        public string Product { get; set; }
    }
}
