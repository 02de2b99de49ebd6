using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.Utils;

public static class MessengerExtensions
{
    /// <summary>
    /// Sends the task to whoever shows tasks of its type and waits for it. A failed or cancelled
    /// task gives false; its receiver reports the failure.
    /// </summary>
    public static async Task<bool> SendAndWait<TTask>(this IMessenger messenger, TTask task)
        where TTask : BaseTask
    {
        messenger.Send(task);
        try
        {
            return task.Task != null && await task.Task;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
