namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Asks the main window to come to the front, e.g. when a second instance was started.
    /// </summary>
    public sealed class ShowMainWindowMessage
    {
    }
}
