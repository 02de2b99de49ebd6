using System.Windows;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Dialogs.Sandbox;

/// <summary>
/// Creates a clean sandbox from a setup.
/// </summary>
public partial class CreateSandboxDialog : Window
{
    public CreateSandboxDialog(ICreateSandboxViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
