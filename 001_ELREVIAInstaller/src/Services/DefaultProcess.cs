/*
 * Wraps a System.Diagnostics.Process behind IProcess. It forwards exit state, id, main-window
 * close, kill and dispose to the wrapped process. It also adds a way to stop Windows services
 * hosted in that process through WMI.
 */
using System.Diagnostics;
using System.Management;

namespace ELREVIA.Installer.Services
{
    public sealed class DefaultProcess : IProcess
    {
        private readonly Process _process;

        public DefaultProcess(Process process)
        {
            _process = process;
        }

        public bool HasExited
        {
            get
            {
                return _process.HasExited;
            }
        }

        public bool CloseMainWindow()
        {
            // Returns false without trying when the process has no main window.
            return _process.MainWindowHandle != IntPtr.Zero && _process.CloseMainWindow();
        }

        public int Id => _process.Id;

        public void Dispose()
        {
            _process?.Dispose();
        }

        public bool TerminateService()
        {
            bool terminated = false;
            var services = GetServices();
            foreach (var service in services)
            {
                // Becomes true as soon as one service is found, whatever StopService itself
                // returns.
                terminated = true;
                ManagementObject managementObject = (ManagementObject)service;
                managementObject.InvokeMethod("StopService", null, null);
            }

            return terminated;
        }

        public IntPtr MainWindowHandle => _process?.MainWindowHandle ?? IntPtr.Zero;

        public void Kill()
        {
            _process?.Kill();
        }

        private ManagementObjectCollection GetServices()
        {
            string queryString = $"ProcessId={_process.Id}";
            // Searches Win32_Service for entries whose ProcessId equals this process id, so
            // several services sharing one host process are all returned.
            var query = new SelectQuery("Win32_Service", queryString);
            var searcher = new ManagementObjectSearcher(query);
            return searcher.Get();
        }
    }
}
