/*
 * Declares the kernel32 file functions that the long-path helpers call with \\?\-prefixed paths.
 * Each is the wide-character "W" entry point, and SetLastError lets callers read the failure code
 * through Marshal.GetLastWin32Error, as LongPathUtils.CreateExceptionFromGetLastWin32Error does.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TorlaRix.Utilities;

/// <summary>
/// The kernel32 functions used for paths past the 260-character limit (normalized with the \\?\ prefix).
/// </summary>
internal static class Kernel32
{
    /// <summary>
    /// Access, share mode and creation mode are given as .NET values whose numbers are passed
    /// straight to the Win32 call; LongPathUtils.ToWin32Flags produces the access bits.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CreateFileW")]
    internal static extern SafeFileHandle CreateFile(
        string lpFileName,
        uint dwDesiredAccess,
        FileShare dwShareMode,
        IntPtr lpSecurityAttributes,
        FileMode dwCreationDisposition,
        FileFlagsAndAttributes dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "DeleteFileW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteFile(string lpFileName);

    /// <summary>
    /// Each bool function returns false on failure, with the reason left in the last Win32 error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "MoveFileW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool MoveFile(string lpExistingFileName, string lpNewFileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CopyFileW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CopyFile(string lpExistingFileName, string lpNewFileName, [MarshalAs(UnmanagedType.Bool)] bool bFailIfExists);

    /// <summary>
    /// Takes a raw IntPtr search handle, not a SafeHandle, so the caller closes it explicitly.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool FindClose(IntPtr hFindFile);
}
