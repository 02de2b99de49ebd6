/*
 * Compile-time names for relative folders and the main executable file; all are plain literals
 * except RelativeRootDirectory.
 */
namespace ELREVIA.Installer
{
    public static class Defaults
    {
        /// <summary>
        /// This evaluates to the namespace segment "ELREVIA".
        /// </summary>
        public const string RelativeRootDirectory = nameof(ELREVIA);
        public const string RelativeProfilesPath = "Profiles";
        public const string RelativePluginsPath = "PlugIns";
        public const string RelativeCommonPath = "Common";
        /// <summary>
        /// InstallationInfoExtensions keeps its own private copy of this literal, so a change here
        /// does not reach AdditionalFoldersPath.
        /// </summary>
        public const string RelativeAdditionalFoldersPath = "AdditionalFolders";
        public const string ExecutableFileName = "ELREVIA.exe";
        public const string RelativeGatewayPLCPath = "GatewayPLC";
        public const string RelativeLicensePath = "Licenses";
    }
}
