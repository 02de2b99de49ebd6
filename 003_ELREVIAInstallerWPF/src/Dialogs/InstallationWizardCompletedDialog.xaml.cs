using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Installation wizard page showing the result.
/// </summary>
public partial class InstallationWizardCompletedDialog : UserControl
{
    public InstallationWizardCompletedDialog()
    {
        InitializeComponent();
    }
}
