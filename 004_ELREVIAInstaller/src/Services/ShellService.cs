/*
 * Wraps Windows process, service, temp-folder, window-focus, event-log and WMI operations behind
 * IShellService, so callers can run commands and manage processes without using System.Diagnostics
 * directly. Commands go through cmd or sc.exe with hidden windows and redirected output. The
 * blocking variants wait for exit and return the exit code, while the Start variants return only
 * whether launching succeeded. Self-elevation relaunches the current executable with the runas
 * verb and waits on it through RunProcess. Window focus, image-path lookup and child discovery
 * rely on UnsafeNativeMethods. Many operations swallow exceptions and report failure as false or
 * by doing nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Threading;
using ELREVIA.Installer.Utils;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The platform attribute lets the analyzer accept the Windows-only APIs used below, such as
    /// WMI and the event log, without a guard on each call.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class ShellService : IShellService
    {
        /// <summary>
        /// Reads the path of the running executable on every access; the self-elevation methods
        /// relaunch this file.
        /// </summary>
        [ExcludeFromCodeCoverage]
        private string CurrentExecutableFileName => GetCurrentProcess().MainModule.FileName;

        /// <summary>
        /// Runs the command through cmd with /d, which skips AutoRun commands, and /c, which exits
        /// once the command ends. The command is wrapped in quotes so cmd treats the whole string
        /// as one command line. No output handlers are attached, so the output is read and
        /// discarded. The method blocks until exit and returns the exit code.
        /// </summary>
        [ExcludeFromCodeCoverage]
        // https://stackoverflow.com/a/2996872
        public int RunCommand(string command)
        {
            using Process process = Process.Start(new ProcessStartInfo("cmd", $"/d /c \"{command}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
            // Output is redirected and drained asynchronously, so a command that writes more than
            // the pipe buffer cannot block here.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous readers to reach the
            // end of both streams before the exit code is read.
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Launches the same cmd wrapper as RunCommand but does not wait. The using disposes the
        /// Process object on return, which releases the handle without stopping the child, so the
        /// caller only learns whether a process was started.
        /// </summary>
        [ExcludeFromCodeCoverage]
        // https://stackoverflow.com/a/2996872
        public bool StartCommand(string command)
        {
            using Process process = Process.Start(new ProcessStartInfo("cmd", $"/d /c \"{command}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            // A null result from Process.Start is the only failure reported here; exceptions
            // thrown by Start propagate to the caller.
            return (process != null);
        }

        /// <summary>
        /// Start, stop and delete all delegate to RunServiceControl and return the exit code of
        /// sc.exe, where 0 means the request succeeded.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public int StartService(string name)
            => RunServiceControl("start", name);

        [ExcludeFromCodeCoverage]
        public int StopService(string name)
            => RunServiceControl("stop", name);

        [ExcludeFromCodeCoverage]
        public int DeleteService(string name)
            => RunServiceControl("delete", name);

        [ExcludeFromCodeCoverage]
        private static int RunServiceControl(string action, string name)
        {
            // ArgumentList passes the action and the name as separate, individually quoted
            // arguments. For example, action "stop" with name "My Svc" runs sc.exe stop "My Svc".
            ProcessStartInfo startInfo = new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.ArgumentList.Add(action);
            // A null name is passed as an empty argument.
            startInfo.ArgumentList.Add(name ?? string.Empty);
            using Process process = Process.Start(startInfo);
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>
        /// Starts the already configured process and polls HasExited every 100 ms instead of
        /// calling WaitForExit, then returns its exit code. The calling thread stays blocked the
        /// whole time.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public int RunProcess(Process process)
        {
            _ = process.Start();
            while (!process.HasExited)
            {
                Thread.Sleep(100);
            }

            return process.ExitCode;
        }

        /// <summary>
        /// Starts the process and returns the result of Process.Start. When pidFile is given, that
        /// file is created or overwritten with the new process id, or with -1 if the id cannot be
        /// read.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool StartProcess(Process process, string pidFile = null)
        {
            // Write PID file if requested
            if (!string.IsNullOrWhiteSpace(pidFile))
            {
                using FileStream fs = File.Create(pidFile);
                using StreamWriter sw = new StreamWriter(fs);
                // The pid file is created before the start, so it exists, empty, even if Start
                // throws.
                bool result = process.Start();
                try
                {
                    sw.Write(process.Id);
                }
                catch (InvalidOperationException)
                {
                    // Id throws InvalidOperationException when no process is associated, for
                    // example when a shell-executed start reused an existing process, so -1 marks
                    // an unknown id.
                    sw.Write("-1");
                }

                return result;
            }
            else
            {
                return process.Start();
            }
        }

        /// <summary>
        /// Kills every process with the given name, which Process.GetProcessesByName expects
        /// without the .exe extension, and returns true, including when nothing matched. The first
        /// exception from the lookup or from Kill ends the loop and yields false, so some processes
        /// may already be killed while others keep running.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool KillProcessesByName(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    process.Kill();
                    process.Dispose();
                }

                return true;
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            return false;
        }

        [ExcludeFromCodeCoverage]
        public Process GetCurrentProcess()
        {
            return Process.GetCurrentProcess();
        }

        [ExcludeFromCodeCoverage]
        public bool IsElevated()
        {
            return Environment.IsPrivilegedProcess;
        }

        /// <summary>
        /// Empties a subfolder of the user's temp path by deleting it recursively and recreating it
        /// empty. An empty name returns at once, so the temp root itself is left alone. A folder
        /// that does not exist is not created. Any exception, for example from a file in use, is
        /// swallowed.
        /// </summary>
        public void CleanupTemp(string additionalFolder)
        {
            try
            {
                if (string.IsNullOrEmpty(additionalFolder)) return;
                string temp = Path.Combine(Path.GetTempPath(), additionalFolder);
                if (Directory.Exists(temp))
                {
                    Directory.Delete(temp, true);
                    _ = Directory.CreateDirectory(temp);
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        public IProcess GetProcessById(int id)
        {
            // Process.GetProcessById throws ArgumentException when no process has that id; the
            // exception propagates.
            return new DefaultProcess(Process.GetProcessById(id));
        }

        /// <summary>
        /// Returns the file unchanged when it is local. When the path is UNC or on a network drive,
        /// the file is copied into the temp path under additionalFolder and the copy is returned.
        /// For example, setup.exe on a mapped network drive with folder "upd" ends up as setup.exe
        /// in the temp path's upd folder.
        /// </summary>
        public FileInfo CopyNetworkFileToTemp(FileInfo oldFile, string additionalFolder = "")
        {
            FileInfo file = oldFile;
            // The UNC test runs first, so DriveInfo, which accepts only drive roots, is consulted
            // only for paths that are not UNC.
            if (new Uri(oldFile.FullName).IsUnc
                || new DriveInfo(oldFile.FullName).DriveType == DriveType.Network)
            {
                // An empty additionalFolder places the copy directly in the temp path.
                string destinationFile = Path.Combine(Path.GetTempPath(), additionalFolder, oldFile.Name);
                FileInfo tempFile = new FileInfo(destinationFile);
                if (!tempFile.Directory.Exists)
                {
                    tempFile.Directory.Create();
                }

                // An existing copy is deleted first because File.Copy without overwrite throws
                // when the destination exists.
                if (tempFile.Exists)
                {
                    tempFile.Delete();
                }

                System.IO.File.Copy(oldFile.FullName, destinationFile);
                file = tempFile;
            }

            return file;
        }

        /// <summary>
        /// Returns a full-path and id pair for each running process whose image file lies under
        /// directory, using the native image-path lookup. A blank or nonexistent directory gives an
        /// empty array.
        /// </summary>
        public Tuple<string, int>[] GetRunningProcesses(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return Array.Empty<Tuple<string, int>>();
            }

            List<Tuple<string, int>> processes = new List<Tuple<string, int>>();
            Process[] runningProcesses = Process.GetProcesses();
            foreach (Process process in runningProcesses)
            {
                var path = UnsafeNativeMethods.GetMainModuleFileName(process);
                if (IOUtils.DirectoryContains(directory, path))
                {
                    processes.Add(new Tuple<string, int>(path, process.Id));
                }

                // Each Process from GetProcesses is disposed after the check, whether or not it
                // matched; only the path and the id are kept.
                process.Dispose();
            }

            return processes.ToArray();
        }

        /// <summary>
        /// Gives the foreground to the process's main window or, failing that, to the first child
        /// found through WMI that has a main window. When onlyOwnProcess is true, this happens only
        /// while the installer's own main window is in the foreground, so focus is not taken from
        /// other applications. Any exception, for example from an exited process, yields false.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool BringToFront(Process process, bool onlyOwnProcess = true)
        {
            if (process == null)
            {
                return false;
            }

            try
            {
                if (process.HasExited)
                {
                    return false;
                }

                // With no window of our own there is nothing to compare against, so false is
                // returned.
                IntPtr ownMainWindowHandle = GetCurrentProcess().MainWindowHandle;
                if (ownMainWindowHandle == IntPtr.Zero)
                {
                    return false;
                }

                if (onlyOwnProcess && (UnsafeNativeMethods.GetForegroundWindow() != ownMainWindowHandle))
                {
                    return false;
                }

                if (process.MainWindowHandle != IntPtr.Zero && UnsafeNativeMethods.SetForegroundWindow(process.MainWindowHandle))
                {
                    return true;
                }

                // Children are filtered lazily, and those that have exited or have no main window
                // are skipped.
                var childs = UnsafeNativeMethods.GetChildProcesses(process).Where(p => !p.HasExited && p.MainWindowHandle != IntPtr.Zero);
                foreach (var child in childs)
                {
                    if (UnsafeNativeMethods.SetForegroundWindow(child.MainWindowHandle))
                    {
                        return true;
                    }
                }
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Passes null when the id lookup fails, and the Process overload turns null into false.
        /// </summary>
        public bool BringToFront(int processId, bool onlyOwnProcess = true)
        {
            Process process = null;
            try
            {
                process = Process.GetProcessById(processId);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch { }
            return BringToFront(process, onlyOwnProcess);
        }

        /// <summary>
        /// Relaunches this executable through the shell with the runas verb, which brings up the
        /// UAC prompt, blocks until it exits and passes back its exit code. When the process is
        /// already elevated and alwaysRun is false, it returns false with exitCode 0. The profile
        /// and the UI culture are appended, so args "--x" with culture de-DE and no profile becomes
        /// --x --culture "de-DE".
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool RunSelfElevated(string args, bool alwaysRun, out int exitCode)
        {
            exitCode = 0;
            if (alwaysRun || !IsElevated())
            {
                if (!string.IsNullOrEmpty(CommandLineHelper.UncheckedProfile))
                {
                    args += $" --profile \"{CommandLineHelper.UncheckedProfile}\"";
                }
                // add culture
                args += $" --culture \"{Thread.CurrentThread.CurrentUICulture}\"";
                ProcessStartInfo startInfo = new ProcessStartInfo(this.CurrentExecutableFileName, args)
                {
                    Verb = "runas",
                    UseShellExecute = true,
                };
                Process process = new Process() { StartInfo = startInfo };
                exitCode = RunProcess(process);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs the same relaunch without waiting and without the profile or culture arguments.
        /// Returns false when already elevated, otherwise the result of StartProcess.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool StartSelfElevated(string args)
        {
            if (!IsElevated())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(this.CurrentExecutableFileName, args)
                {
                    Verb = "runas",
                    UseShellExecute = true,
                };
                Process process = new Process() { StartInfo = startInfo };
                return StartProcess(process);
            }
            return false;
        }

        /// <summary>
        /// Runs the WMI query lazily: the searcher executes when enumeration starts and is disposed
        /// when it ends. Each result is copied into a DefaultManagementObject holding only
        /// Commandline, ProcessId and ExecutablePath, so the query is expected to return those
        /// properties.
        /// </summary>
        public IEnumerable<IManagementObject> ExecuteManagementQuery(SelectQuery query)
        {
            using var searcher = new ManagementObjectSearcher(query);
            var result = searcher.Get();
            foreach (ManagementBaseObject obj in result)
            {
                DefaultManagementObject managementObject = new DefaultManagementObject();
                managementObject.Property.Add("Commandline", obj["Commandline"]);
                managementObject.Property.Add("ProcessId", obj["ProcessId"]);
                managementObject.Property.Add("ExecutablePath", obj["ExecutablePath"]);
                // The raw WMI object is disposed before the copy is yielded, so callers never hold
                // WMI resources.
                obj.Dispose();
                yield return managementObject;
            }
        }

        /// <summary>
        /// Reports whether the source is registered on the local machine; any exception gives
        /// false.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool EventLogSourceExists(string source)
        {
            try
            {
                System.Diagnostics.EventLog.LogNameFromSourceName("AP Installer", ".");
                return EventLog.SourceExists(source);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Registers source under logName, which usually needs administrator rights. Any failure,
        /// including a source that is already registered, returns false.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool EventLogCreateEventSource(string source, string logName)
        {
            try
            {
                EventLog.CreateEventSource(source, logName);
                return true;
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            return false;
        }
    }
}
