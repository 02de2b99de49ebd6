using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs.NewInstallation;

/// <summary>
/// Wizard page of an express new installation.
/// </summary>
public partial class NewInstallationExpressPage : UserControl
{
    public NewInstallationExpressPage()
    {
        InitializeComponent();
    }
}
