using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Installation wizard page showing the download and installation of the packages.
/// </summary>
public partial class InstallerProgressDialog : UserControl
{
    public InstallerProgressDialog()
    {
        InitializeComponent();
    }
}
