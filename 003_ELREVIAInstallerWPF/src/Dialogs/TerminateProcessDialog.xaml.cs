using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Lists the processes to end before a change.
/// </summary>
public partial class TerminateProcessDialog : Window
{
    public TerminateProcessDialog(TerminateProcessViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
