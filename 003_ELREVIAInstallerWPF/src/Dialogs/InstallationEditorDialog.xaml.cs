using System.Windows;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Chooses the add-ons to take over into a setup update.
/// </summary>
public partial class InstallationEditorDialog : Window
{
    public InstallationEditorDialog(IInstallationEditorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
