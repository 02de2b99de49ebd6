using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs.NewInstallation;

/// <summary>
/// Wizard page of a custom new installation.
/// </summary>
public partial class NewInstallationPage : UserControl
{
    public NewInstallationPage()
    {
        InitializeComponent();
    }
}
