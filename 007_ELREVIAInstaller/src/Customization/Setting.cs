/*
 * Names of customization settings as string constants, each equal to its own identifier through
 * nameof, so AppName holds "AppName" and renaming a constant also changes the string it stands
 * for. The class holds only these constants, with no grouping by section; Section supplies section
 * names separately.
 */
namespace ELREVIA.Installer.Customization
{
public static class Setting
{
    public const string AppName = nameof(AppName);

    public const string WindowIcon = nameof(WindowIcon);

    public const string CopyrightText = nameof(CopyrightText);

    public const string ProfileConverter = nameof(ProfileConverter);

    public const string Identifier = nameof(Identifier);

    public const string DisableSelfUpdate = nameof(DisableSelfUpdate);

    public const string EnableDefaultInstallations = nameof(EnableDefaultInstallations);

    public const string DisableDefaultAddOnChannel = nameof(DisableDefaultAddOnChannel);

        public const string DisabledCardButtons = nameof(DisabledCardButtons);

        public const string PackageRelativeRepositoryCompatibility = nameof(PackageRelativeRepositoryCompatibility);

        public const string SingleInstanceMutex = nameof(SingleInstanceMutex);

        public const string AllowOlderVersions = nameof(AllowOlderVersions);

        public const string Publisher = nameof(Publisher);

        public const string OpenProjectGreaterOrEqualEssentials = nameof(OpenProjectGreaterOrEqualEssentials);

        public const string OpenProjectConsiderStorageProfile = nameof(OpenProjectConsiderStorageProfile);

        public const string SelfUpdateChannel = nameof(SelfUpdateChannel);

    public const string DisablePreRelease = nameof(DisablePreRelease);

    public const string HelpUrls = nameof(HelpUrls);

}
}
