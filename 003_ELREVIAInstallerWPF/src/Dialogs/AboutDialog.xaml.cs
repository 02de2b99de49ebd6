using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Product and version of the installer.
/// </summary>
public partial class AboutDialog : Window
{
    public AboutDialog(AboutViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
