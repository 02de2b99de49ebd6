namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Asks the current page to switch to the part named by Key, e.g. the "updates" perspective.
    /// </summary>
    public sealed class NavigationRequestMessage
    {
        public NavigationRequestMessage(string key, NavigationRequest request)
        {
            Key = key;
            Request = request;
        }

        public string Key { get; }

        public NavigationRequest Request { get; }
    }
}
