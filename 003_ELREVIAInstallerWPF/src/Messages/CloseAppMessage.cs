namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Asks the main window to close, which ends the application.
    /// </summary>
    public sealed class CloseAppMessage
    {
    }
}
