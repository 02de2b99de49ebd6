using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Installation wizard page listing the packages to install.
/// </summary>
public partial class InstallationWizardMetadataOverviewPage : UserControl
{
    public InstallationWizardMetadataOverviewPage()
    {
        InitializeComponent();
    }
}
