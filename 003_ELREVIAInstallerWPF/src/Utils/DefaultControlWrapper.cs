using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// Wraps a control that was created beforehand.
/// </summary>
public sealed class DefaultControlWrapper : IControlWrapper
{
    public DefaultControlWrapper(Control control)
    {
        Control = control;
    }

    public Control Control { get; }
}
