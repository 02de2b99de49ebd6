using System.CommandLine;

namespace ELREVIA.Installer.WPF.Commands;

/// <summary>
/// Base of the commands the desktop program runs instead of opening its main window.
/// </summary>
internal abstract class GUICommand : Command
{
    protected GUICommand(string name, string description = null)
        : base(name, description)
    {
    }
}
