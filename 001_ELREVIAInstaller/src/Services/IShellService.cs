/*
 * Groups shell commands, Windows services, processes, elevation, temporary network-file copies,
 * WMI queries and event-log sources behind one interface. The command, service and RunProcess
 * members return an int. The start, kill, elevation-check and bring-to-front members return a
 * bool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;

namespace ELREVIA.Installer.Services
{
    public interface IShellService
    {
        public const string TempDirectoryLocalCopy = "InstallFromFileLocalStorage";

        int RunCommand(string command);

        bool StartCommand(string command);

        int StartService(string name);

        int StopService(string name);

        int DeleteService(string name);

        int RunProcess(Process process);

        /// <summary>
        /// pidFile is optional and defaults to null.
        /// </summary>
        bool StartProcess(Process process, string pidFile = null);

        bool KillProcessesByName(string processName);

        /// <summary>
        ///     Gibt alle Prozesse und ihre PIDs zurück, die aus diesem Verzeichnis gestartet wurden
        /// </summary>
        /// <param name="directory">Das Einstiegsverzeichnis</param>
        /// <returns>Die Ergebnisliste</returns>
        Tuple<string, int>[] GetRunningProcesses(string directory);

        bool IsElevated();

        Process GetCurrentProcess();

        // https://docs.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-setforegroundwindow
        // https://docs.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-flashwindowex
        bool BringToFront(Process process, bool onlyOwnProcess = true);

        /// <summary>
        /// Overload that takes a process id instead of a Process. onlyOwnProcess defaults to true
        /// in both overloads.
        /// </summary>
        bool BringToFront(int processId, bool onlyOwnProcess = true);

        /// <summary>
        /// exitCode is an out parameter, so the language forces every implementation to assign it
        /// before it returns.
        /// </summary>
        bool RunSelfElevated(string args, bool alwaysRun, out int exitCode);

        bool StartSelfElevated(string args);

        FileInfo CopyNetworkFileToTemp(FileInfo oldFile, string additionalFolder = "");

        /// <summary>
        /// Takes a folder argument, as CopyNetworkFileToTemp does through additionalFolder.
        /// </summary>
        void CleanupTemp(string additionalFolder);

        IProcess GetProcessById(int id);

        /// <summary>
        /// Runs a System.Management SelectQuery and returns its results as IManagementObject items.
        /// </summary>
        IEnumerable<IManagementObject> ExecuteManagementQuery(SelectQuery query);

        bool EventLogSourceExists(string source);

        /// <summary>
        /// Used with EventLogSourceExists, a caller can check for a source before it registers that
        /// source under logName.
        /// </summary>
        bool EventLogCreateEventSource(string source, string logName);
    }
}
