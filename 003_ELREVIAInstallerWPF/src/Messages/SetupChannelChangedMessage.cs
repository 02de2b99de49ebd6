namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Sent when the user chose another setup channel.
    /// </summary>
    public sealed class SetupChannelChangedMessage
    {
        public SetupChannelChangedMessage(string channel)
        {
            Channel = channel;
        }

        public string Channel { get; }
    }
}
