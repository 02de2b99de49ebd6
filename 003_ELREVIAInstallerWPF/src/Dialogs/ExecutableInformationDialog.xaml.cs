using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Shows a program with its signer before it is started.
/// </summary>
public partial class ExecutableInformationDialog : Window
{
    public ExecutableInformationDialog(ExecutableInformationDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
