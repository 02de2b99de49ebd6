using System.Windows;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Modal message whose view model closes it.
/// </summary>
public partial class MessageModalDialog : Window
{
    public MessageModalDialog()
    {
        InitializeComponent();
    }
}
