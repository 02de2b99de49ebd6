/*
 * Abstracts a running process so that callers can check whether it has exited, close its window,
 * stop it or kill it.
 */
using System;

namespace ELREVIA.Installer.Services
{
    public interface IProcess
    {
        bool HasExited { get; }

        bool CloseMainWindow();

        int Id { get; }

        bool TerminateService();

        IntPtr MainWindowHandle { get; }

        void Kill();
    }
}
