using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.WPF.Messages;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// Claims a named mutex so only one window instance runs. The owning instance reacts to the window
/// messages other instances broadcast (see <see cref="NativeMethods"/>).
/// </summary>
public sealed class SingleInstance : IDisposable
{
    public const string DefaultMutexName = "ELREVIA.Installer.WPF.SingleInstance";

    private readonly IMessenger _messenger;
    private readonly Mutex _mutex;
    private bool _ownsMutex;

    public SingleInstance(IMessenger messenger, string mutexName = DefaultMutexName)
    {
        _messenger = messenger;
        _mutex = new Mutex(true, mutexName, out _ownsMutex);
    }

    /// <summary>
    /// True while another process holds the mutex.
    /// </summary>
    public bool IsAlreadyRunning => !_ownsMutex;

    /// <summary>
    /// Waits a short while for the mutex; once another instance released it, this one owns it.
    /// </summary>
    public void WaitForMutex()
    {
        if (_ownsMutex)
        {
            return;
        }

        try
        {
            _ownsMutex = _mutex.WaitOne(TimeSpan.FromMilliseconds(200));
        }
        catch (AbandonedMutexException)
        {
            _ownsMutex = true;
        }
    }

    public void HandleWindowMessage(int msg)
    {
        if (msg == NativeMethods.WM_INSTALLER_SHOW)
        {
            _messenger.Send(new ShowMainWindowMessage());
        }
        else if (msg == NativeMethods.WM_INSTALLER_REFRESH_INSTALLATIONS)
        {
            _messenger.Send(new RefreshInstallationsMessage());
        }
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            _ownsMutex = false;
            try
            {
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                // Taken on another thread; the system releases it when the process ends.
            }
        }

        _mutex.Dispose();
    }
}
