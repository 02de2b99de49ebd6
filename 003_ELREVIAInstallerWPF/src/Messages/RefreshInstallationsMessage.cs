namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Asks the installation overview to read the local installations again.
    /// </summary>
    public sealed class RefreshInstallationsMessage
    {
    }
}
