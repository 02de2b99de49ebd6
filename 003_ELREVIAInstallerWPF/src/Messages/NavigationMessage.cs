namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Sent by the navigator after a page, window or dialog with the given key was shown or closed.
    /// </summary>
    public sealed class NavigationMessage
    {
        public NavigationMessage(string key, NavigationEvent navigationEvent)
        {
            Key = key;
            Event = navigationEvent;
        }

        public string Key { get; }

        public NavigationEvent Event { get; }
    }
}
