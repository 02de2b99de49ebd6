namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// A task that runs in the background and is shown in the footer while it runs.
    /// </summary>
    public sealed class BackgroundTaskMessage
    {
        public BackgroundTaskMessage(ObservableTask backgroundTask)
        {
            BackgroundTask = backgroundTask;
        }

        public ObservableTask BackgroundTask { get; }
    }
}
