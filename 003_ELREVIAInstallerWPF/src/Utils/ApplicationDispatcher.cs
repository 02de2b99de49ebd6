using System.Windows;
using System.Windows.Threading;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// The dispatcher of the WPF application; without an application (command mode before a window
/// exists) the calls run on the calling thread.
/// </summary>
public sealed class ApplicationDispatcher : IDispatcher
{
    private static Dispatcher Dispatcher => Application.Current?.Dispatcher;

    public void Invoke(Action callBack)
    {
        if (InvokeRequired())
        {
            Dispatcher.Invoke(callBack);
        }
        else
        {
            callBack();
        }
    }

    public TResult Invoke<TResult>(Func<TResult> callBack) => InvokeRequired() ? Dispatcher.Invoke(callBack) : callBack();

    public Task InvokeAsync(Action callBack)
    {
        if (Dispatcher == null)
        {
            callBack();
            return Task.CompletedTask;
        }

        return Dispatcher.InvokeAsync(callBack).Task;
    }

    public Task<TResult> InvokeAsync<TResult>(Func<TResult> callBack)
        => Dispatcher == null ? Task.FromResult(callBack()) : Dispatcher.InvokeAsync(callBack).Task;

    public bool InvokeRequired() => Dispatcher?.CheckAccess() == false;
}
