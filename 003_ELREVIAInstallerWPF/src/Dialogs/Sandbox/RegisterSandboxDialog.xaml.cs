/*
 * Window that takes its sandbox registration view model through the constructor and binds it as
 * DataContext right after the XAML is loaded.
 */
using System.Windows;
using ELREVIA.Installer.WPF.ViewModels.Sandbox;

namespace ELREVIA.Installer.WPF.Dialogs.Sandbox;

/// <summary>
/// Registers an existing sandbox folder.
/// </summary>
public partial class RegisterSandboxDialog : Window
{
    public RegisterSandboxDialog(RegisterSandboxDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
