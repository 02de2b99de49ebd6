using System.Windows;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Lets the user pick one of several choices.
/// </summary>
public partial class ChoiceDialog : Window
{
    public ChoiceDialog()
    {
        InitializeComponent();
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
