/*
 * Declares the Win32 and WMI helpers that ShellService uses for window focus, process image paths
 * and child-process discovery, plus an administrator-role check. The native calls are P/Invoke
 * declarations on Kernel32 and User32. The path and role helpers turn failures into null or false
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;

namespace ELREVIA.Installer.Services
{
    [SupportedOSPlatform("windows")]
    [ExcludeFromCodeCoverage]
    static class UnsafeNativeMethods
    {
        /// <summary>
        /// Fills lpExeName with the full Win32 path of the process image. lpdwSize carries the
        /// buffer size in characters on input and the written length on output.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(
               [In] IntPtr hProcess,
               [In] uint dwFlags,
               [Out] StringBuilder lpExeName,
               [In, Out] ref uint lpdwSize);

        [DllImport("USER32.DLL")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("USER32.DLL")]
        internal static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Checks membership in the built-in Administrators role through the current Windows
        /// identity; any exception yields false.
        /// </summary>
        internal static bool IsElevated()
        {
            try
            {
                var id = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(id);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }

            return false;
        }

        // https://stackoverflow.com/a/23271621/2836423
        internal static IEnumerable<Process> GetChildProcesses(Process process)
        {
            // Queries WMI for processes whose parent id matches. GetProcessById throws for a child
            // that exits between the query and the lookup, and that exception propagates to the
            // caller.
            List<Process> children = new List<Process>();
            ManagementObjectSearcher mos = new ManagementObjectSearcher(
                $"Select * From Win32_Process Where ParentProcessID={process.Id}");

            foreach (ManagementObject mo in mos.Get().OfType<ManagementObject>())
            {
                children.Add(Process.GetProcessById(System.Convert.ToInt32(mo["ProcessID"])));
            }

            return children;
        }

        // https://stackoverflow.com/q/26113137/2836423
        internal static string GetMainModuleFileName(Process process)
        {
            try
            {
                // Ids 0 and 4 are the System Idle and System processes, whose handles cannot be
                // opened, so null is returned without trying.
                if (process.Id == 0 || process.Id == 4)
                {
                    return null;
                }

                StringBuilder fileNameBuilder = new StringBuilder(1024);
                uint bufferSize = (uint)fileNameBuilder.Capacity + 1;
                return QueryFullProcessImageName(process.Handle, 0, fileNameBuilder, ref bufferSize) ? fileNameBuilder.ToString() : null;
            }
            catch
            {
                // Process.Handle throws when access is denied, so such processes also give null.
                return null;
            }
        }
    }
}
