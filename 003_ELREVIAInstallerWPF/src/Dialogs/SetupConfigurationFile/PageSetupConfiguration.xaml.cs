using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs.SetupConfigurationFile;

/// <summary>
/// Setup configuration wizard page: setup and version.
/// </summary>
public partial class PageSetupConfiguration : UserControl
{
    public PageSetupConfiguration()
    {
        InitializeComponent();
    }
}
