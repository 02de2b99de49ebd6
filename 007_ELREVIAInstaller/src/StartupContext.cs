/*
 * Context values passed to IInstallationInfo.SelectProfile; None is the zero default.
 */
namespace ELREVIA.Installer
{
    public enum StartupContext
    {
        None,
        Install,
        Uninstall,
        MigrateToAdditionalFolder,
        GetSignatureVerifications
    }
}
