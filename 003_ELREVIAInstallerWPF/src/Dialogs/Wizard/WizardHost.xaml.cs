using System.Windows;
using ELREVIA.Installer.WPF.ViewModels.Wizard;

namespace ELREVIA.Installer.WPF.Dialogs.Wizard;

/// <summary>
/// Window of the wizards; the view model drives the pages.
/// </summary>
public partial class WizardHost : Window
{
    private readonly WizardHostViewModel _viewModel;

    public WizardHost(WizardHostViewModel viewModel)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) => _viewModel.OnLoaded(this);

    private void OnClosed(object sender, EventArgs e) => _viewModel.OnClose();
}
