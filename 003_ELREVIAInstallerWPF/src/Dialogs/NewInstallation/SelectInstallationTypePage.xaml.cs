using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs.NewInstallation;

/// <summary>
/// Wizard page choosing express or custom installation, or a sandbox.
/// </summary>
public partial class SelectInstallationTypePage : UserControl
{
    public SelectInstallationTypePage()
    {
        InitializeComponent();
    }
}
