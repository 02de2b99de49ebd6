using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs.SetupConfigurationFile;

/// <summary>
/// Setup configuration wizard page: add-ons.
/// </summary>
public partial class PageAddOnConfiguration : UserControl
{
    public PageAddOnConfiguration()
    {
        InitializeComponent();
    }
}
