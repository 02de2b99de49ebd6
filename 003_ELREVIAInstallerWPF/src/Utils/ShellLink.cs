/*
 * Creates Windows shortcut files by making an instance of the shell's ShellLink COM class and
 * calling it through the IShellLinkW interface declared below. Callers set the target, arguments
 * and working directory, then call Save, which writes the .lnk file through the same object's
 * IPersistFile. Dispose releases the COM object and clears the field, so no other method works
 * after it.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// A Windows shortcut (.lnk) built through the shell's ShellLink COM object.
/// </summary>
public sealed class ShellLink : IDisposable
{
    /// <summary>
    /// Casting the new CShellLink to IShellLinkW makes the runtime query the COM object for that
    /// interface. This one object serves every setter and the later save.
    /// </summary>
    private IShellLinkW _link = (IShellLinkW)new CShellLink();

    public void SetTarget(string path) => _link.SetPath(path);

    /// <summary>
    /// A null argument becomes an empty string, so the marshalled wide string is never a null
    /// pointer.
    /// </summary>
    public void SetArguments(string arguments) => _link.SetArguments(arguments ?? string.Empty);

    public void SetWorkingDirectory(string directory) => _link.SetWorkingDirectory(directory ?? string.Empty);

    /// <summary>
    /// The same COM object is cast to IPersistFile, so Save stores everything set so far. Passing
    /// true makes linkPath the object's current file.
    /// </summary>
    public void Save(string linkPath) => ((IPersistFile)_link).Save(linkPath, true);

    public void Dispose()
    {
        if (_link != null)
        {
            // FinalReleaseComObject drops every reference the runtime wrapper holds at once, so
            // the shell object is freed here and not left for the finalizer.
            Marshal.FinalReleaseComObject(_link);
            // Clearing the field makes a second Dispose do nothing.
            _link = null;
        }
    }

    /// <summary>
    /// ComImport with the shell's CLSID makes `new CShellLink()` create the native COM object
    /// rather than a managed instance.
    /// </summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class CShellLink
    {
    }

    /// <summary>
    /// The methods up to SetPath in their vtable order; only the setters are called.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        /// <summary>
        /// COM calls go by vtable slot, so these declarations must keep this exact order. Removing
        /// or reordering one, even an unused getter, would make the setters call the wrong native
        /// method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int maxPath, IntPtr findData, int flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder iconPath, int maxIconPath, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        /// <summary>
        /// SetPath is the last slot declared. Native methods after it can be left out because only
        /// a leading part of the vtable has to be described.
        /// </summary>
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
