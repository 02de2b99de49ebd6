using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Compares the add-ons of two installations or configuration files.
/// </summary>
public partial class InstallationComparisonDialog : Window
{
    public InstallationComparisonDialog(InstallationComparisonViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
