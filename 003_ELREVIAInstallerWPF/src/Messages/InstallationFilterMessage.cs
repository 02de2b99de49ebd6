namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// The filter text typed in the navigation bar for the installation overview.
    /// </summary>
    public sealed class InstallationFilterMessage
    {
        public string FilterText { get; set; }
    }
}
