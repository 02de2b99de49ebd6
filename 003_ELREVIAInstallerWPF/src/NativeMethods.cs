using System.Runtime.InteropServices;

namespace ELREVIA.Installer.WPF;

/// <summary>
/// Windows calls for the console of command mode and for messages between running instances.
/// </summary>
internal static class NativeMethods
{
    private const int AttachParentProcess = -1;

    /// <summary>
    /// Asks a running instance to bring its main window to the front.
    /// </summary>
    public static readonly int WM_INSTALLER_SHOW = RegisterWindowMessage(nameof(WM_INSTALLER_SHOW));

    /// <summary>
    /// Asks a running instance to read its installations again.
    /// </summary>
    public static readonly int WM_INSTALLER_REFRESH_INSTALLATIONS = RegisterWindowMessage(nameof(WM_INSTALLER_REFRESH_INSTALLATIONS));

    /// <summary>
    /// Lets command output reach the console the program was started from.
    /// </summary>
    public static bool AttachToParentConsole() => AttachConsole(AttachParentProcess);

    public static bool DetachConsole() => FreeConsole();

    public static bool PostMessage(int hwnd, int msg, IntPtr wparam, IntPtr lparam) => PostMessage(new IntPtr(hwnd), msg, wparam, lparam);

    [DllImport("user32", EntryPoint = "PostMessageW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);

    [DllImport("user32", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern int RegisterWindowMessage(string message);

    [DllImport("kernel32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FreeConsole();
}
