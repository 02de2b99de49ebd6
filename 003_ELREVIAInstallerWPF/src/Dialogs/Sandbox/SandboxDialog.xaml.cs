using System.Windows;

namespace ELREVIA.Installer.WPF.Dialogs.Sandbox;

/// <summary>
/// Progress and result of preparing a sandbox.
/// </summary>
public partial class SandboxDialog : Window
{
    public SandboxDialog(string title)
    {
        InitializeComponent();
        Title = title;
    }

    private void OnOk(object sender, RoutedEventArgs e) => Close();
}
