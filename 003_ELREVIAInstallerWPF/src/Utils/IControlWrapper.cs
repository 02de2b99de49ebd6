/*
 * Exposes a WPF Control, so a control can be handed around through this interface.
 */
using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Utils;

public interface IControlWrapper
{
    Control Control { get; }
}
