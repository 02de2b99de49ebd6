using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Controls;

/// <summary>
/// Setup and version choice shared by the new installation, sandbox and configuration pages.
/// </summary>
public partial class SetupSelection : UserControl
{
    public SetupSelection()
    {
        InitializeComponent();
    }
}
