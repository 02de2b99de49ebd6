using System.Windows.Controls;

namespace ELREVIA.Installer.WPF.Controls;

/// <summary>
/// Navigation bar of the main window, bound to the locator's NavBarViewModel.
/// </summary>
public partial class NavBar : UserControl
{
    public NavBar()
    {
        InitializeComponent();
    }
}
