/*
 * Holds the option and switch spellings of the command line as compile-time constants, so several
 * places can share one spelling. Being constants, the values are copied into each use site when
 * that code is compiled.
 */
namespace ValreFen.CLI
{
    /// <summary>
    /// Internal, so only code in the same assembly can use these names, such as Program, which
    /// reads OptionCulture, and UpdateModeOption.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Each value must be typed exactly as written here, since System.CommandLine matches
        /// aliases case-sensitively by default.
        /// </summary>
        public const string AdditionalFolderOption = "--location";
        public const string AddOnIdOption = "--id";
        /// <summary>
        /// Same spelling as SetupVersionOption below and as the alias in the SetupVersionOption
        /// class.
        /// </summary>
        public const string AddOnVersionOption = "--version";
        public const string BitOption = "--bit";
        public const string BuildOption = "--build";
        public const string ChannelFileOption = "--channelFile";
        public const string ChannelOption = "--channel";
        /// <summary>
        /// Serves as the alias of UpdateModeOption, whose value is parsed into UpdateMode.Mode.
        /// </summary>
        public const string UpdateModeOption = "--updateMode";
        public const string CompleteOption = "--complete";
        public const string CustomizationOption = "--customization";
        public const string DestinationFolderOption = "--destinationFolder";
        public const string GenerationOption = "--generation";
        public const string HotfixOption = "--hotfix";
        public const string MinimalOption = "--minimal";
        /// <summary>
        /// Several constants here repeat aliases that option classes spell out as literals, for
        /// example InstallationNameOption, InteractiveOption and HideInUIOption. Changing one copy
        /// leaves the other as it was.
        /// </summary>
        public const string InstallationNameOption = "--installationName";
        public const string InteractiveOption = "--interactive";
        public const string HideInUIOption = "--hideInUI";
        public const string NoAdditionalFolderOption = "--noadditionalfolder";
        /// <summary>
        /// All lowercase, like SourceFileOption and NoAdditionalFolderOption, unlike the camel-case
        /// names around it, and it must be typed that way.
        /// </summary>
        public const string OutputFileOption = "--outputfile";
        public const string PatchOption = "--patch";
        public const string PluginsOption = "--plugins";
        public const string PluginFileOption = "--pluginFile";
        public const string ProductOption = "--product";
        public const string ProductIdOption = "--productId";
        public const string ProjectOption = "--project";
        public const string SearchCriteriaFileOption = "--searchCriteriaFile";
        public const string SearchCriteriaOption = "--searchCriteria";
        public const string SetupVersionOption = "--version";
        public const string SkipCertValidationOption = "--skipCertValidation";
        public const string SourceFileOption = "--sourcefile";
        public const string StartArgsOption = "--startArgs";
        public const string ThumbprintOption = "--thumbprint";
        public const string TypeFileOption = "--typeFile";
        public const string TypesOption = "--types";
        /// <summary>
        /// UpdatePackages, Packages and PackageFile lack the Option suffix but hold option
        /// spellings like the rest.
        /// </summary>
        public const string UpdatePackages = "--updatePackages";
        public const string UserEnvironmentVariablesFile = "--userVariables";
        public const string ConfigurationFile = "--configurationFile";
        public const string TargetDirectory = "--targetDirectory";
        public const string Export = "--export";
        public const string Packages = "--packages";
        public const string PackageFile = "--packageFile";
        public const string ForceOption = "--force";
        public const string InFolderOption = "--folder";
        public const string InFileOption = "--file";
        public const string AddOnChannelOption = "--addOnChannel";
        public const string SetupChannelOption = "--setupChannel";
        public const string InstallReferencesOption = "--installReferences";
        public const string InstallationConfigurationOption = "--installationConfiguration";
        public const string HideReferencesInUIOption = "--hideReferencesInUI";
        public const string ProductTypOption = "--productTyp";

        // CreateXyCommand
        public const string CanCreateInstallationSwitch = "--canCreateInstallation";
        /// <summary>
        /// The switch constants use the same double-dash form as the options.
        /// CreateInstallationSwitch is a prefix of CreateInstallationFromFileSwitch, but tokens are
        /// matched whole, so the two stay distinct.
        /// </summary>
        public const string CreateInstallationFromFileSwitch = "--createInstallationFromFile";
        public const string CreateInstallationSwitch = "--createInstallation";
        public const string CreateFixedInstallationSwitch = "--createFixedInstallation";
        public const string CreateSuitableInstallationSwitch = "--createSuitableInstallation";

        /// <summary>
        /// Discover command.
        /// </summary>
        public const string DiscoverAddOnsSwitch = "--discoverAddOns";
        public const string DiscoverAddOnUpdatesSwitch = "--discoverAddOnUpdates";
        public const string DiscoverSetupUpdatesSwitch = "--discoverSetupUpdates";

        /// <summary>
        /// GetXyCommand.
        /// </summary>
        public const string GetAddOnsSwitch = "--getAddOns";
        /// <summary>
        /// GetAddOnSwitch is a prefix of GetAddOnsSwitch, and GetInstallationSwitch is a prefix of
        /// GetInstallationsSwitch; whole-token matching keeps each pair apart.
        /// </summary>
        public const string GetAddOnSwitch = "--getAddOn";
        public const string GetInstallationsSwitch = "--getInstallations";
        public const string GetInstallationSwitch = "--getInstallation";

        /// <summary>
        /// InstallXyCommand.
        /// </summary>
        public const string InstallAddOnFromFileSwitch = "--installAddOnFromFile";
        /// <summary>
        /// InstallAddOnSwitch is likewise a prefix of InstallAddOnsSwitch further down.
        /// </summary>
        public const string InstallAddOnSwitch = "--installAddOn";

        /// <summary>
        /// RemoveXyCommand.
        /// </summary>
        public const string RemoveAllInstallationsSwitch = "--removeAllInstallations";
        public const string RemoveInstallationSwitch = "--removeInstallation";

        /// <summary>
        /// SearchXyCommand.
        /// </summary>
        public const string SearchInstallationSwitch = "--searchInstallation";

        /// <summary>
        /// SelfUpdateCommand.
        /// </summary>
        public const string SelfUpdateSwitch = "--selfUpdate";

        /// <summary>
        /// StartXyCommand.
        /// </summary>
        public const string StartInstallationSwitch = "--startInstallation";

        /// <summary>
        /// UninstallXyCommand.
        /// </summary>
        public const string UninstallAddOnSwitch = "--uninstallAddOn";
        /// <summary>
        /// The summary above documents only UninstallAddOnSwitch; these sandbox, download and
        /// bulk-install switches carry none.
        /// </summary>
        public const string AddSandboxSwitch = "--addSandbox";
        public const string RemoveSandboxSwitch = "--removeSandbox";
        public const string DownloadAddOnSwitch = "--downloadAddOn";
        public const string InstallAddOnsSwitch = "--installAddOns";
        public const string CreateSandboxFromProductIdSwitch = "--createSandboxFromProductId";
        public const string CreateSandboxFromInstallationSwitch = "--createSandboxFromInstallation";

        public const string DiscoverSetupsSwitch = "--discoverSetups";

        /// <summary>
        /// OptionCulture below is the one constant Program reads directly. It becomes the global
        /// culture option, and its token is read back to set the thread culture before the commands
        /// are built.
        /// </summary>
        public const string CreateEventLogSourceSwitch = "--createEventLogSource";

        /// <summary>
        /// Culture info (programmatically)
        /// </summary>
        public const string OptionCulture = "--culture";
    }
}
