using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Lets the user choose the installation to work on.
/// </summary>
public partial class SelectInstallationDialog : Window
{
    public SelectInstallationDialog(SelectInstallationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
