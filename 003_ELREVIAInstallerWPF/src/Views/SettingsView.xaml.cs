/*
 * Code-behind that binds the settings page to the view model passed into its constructor.
 */
using System.Windows.Controls;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Views;

/// <summary>
/// Settings page.
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
