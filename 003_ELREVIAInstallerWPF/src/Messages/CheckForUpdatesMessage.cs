namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Asks every update check to run now instead of at its next due time.
    /// </summary>
    public sealed class CheckForUpdatesMessage
    {
    }
}
