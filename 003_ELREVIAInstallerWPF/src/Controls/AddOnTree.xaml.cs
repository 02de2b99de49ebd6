using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Controls;

/// <summary>
/// Shows an add-on tree view model.
/// </summary>
public partial class AddOnTree : UserControl
{
    public AddOnTree()
    {
        InitializeComponent();
    }
}
