using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Controls;

/// <summary>
/// Status line of the main window, bound to the locator's FooterViewModel.
/// </summary>
public partial class Footer : UserControl
{
    public Footer()
    {
        InitializeComponent();
    }
}
