namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Carries the factory of the self-update task; the task is created once no other task runs.
    /// </summary>
    public sealed class SelfUpdateMessage
    {
        public SelfUpdateMessage(Func<ObservableTask> updateTaskFactory)
        {
            UpdateTaskFactory = updateTaskFactory;
        }

        public Func<ObservableTask> UpdateTaskFactory { get; }
    }
}
