namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// A short text for the user, shown in the snackbar and kept in the notification log.
    /// </summary>
    public sealed class NotificationMessage
    {
        public NotificationMessage()
        {
        }

        public NotificationMessage(string notification)
        {
            Notification = notification;
        }

        public string Notification { get; set; }
    }
}
