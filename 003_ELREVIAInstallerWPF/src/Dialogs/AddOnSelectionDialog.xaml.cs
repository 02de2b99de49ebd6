using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Wizard page choosing the add-ons of a new installation.
/// </summary>
public partial class AddOnSelectionDialog : UserControl
{
    public AddOnSelectionDialog()
    {
        InitializeComponent();
    }
}
