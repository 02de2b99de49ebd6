/*
 * Confirmation window whose three text blocks are filled from the view model whenever the
 * DataContext changes to an IConfirmationViewModel; OK closes it with a true result.
 */
using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Asks to confirm the listed operations, warnings and additional information.
/// </summary>
public partial class ConfirmationDialog : Window
{
    public ConfirmationDialog()
    {
        InitializeComponent();
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Any other new DataContext, including null, leaves the texts already shown in place.
        if (e.NewValue is IConfirmationViewModel viewModel)
        {
            infoText.Text = viewModel.GetInfoText();
            warningText.Text = viewModel.GetWarningText();
            additionalInfoText.Text = viewModel.GetAdditionalInfoText();
        }
    }
}
