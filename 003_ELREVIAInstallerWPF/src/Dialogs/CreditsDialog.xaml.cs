/*
 * Window whose view model, passed in by the caller, becomes its DataContext once the XAML content
 * is built.
 */
using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Credits for third-party work.
/// </summary>
public partial class CreditsDialog : Window
{
    public CreditsDialog(CreditsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
