using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs.SetupConfigurationFile;

/// <summary>
/// Setup configuration wizard page: summary.
/// </summary>
public partial class PageConfigurationOverview : UserControl
{
    public PageConfigurationOverview()
    {
        InitializeComponent();
    }
}
