using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Message with OK, Yes/No and Cancel buttons as the message box view model asks.
/// </summary>
public partial class MessageBoxDialog : Window
{
    public MessageBoxDialog()
    {
        InitializeComponent();
    }

    private void OnButton(object sender, RoutedEventArgs e)
    {
        var result = sender == yesButton ? MessageBoxResult.Yes
            : sender == noButton ? MessageBoxResult.No
            : sender == cancelButton ? MessageBoxResult.Cancel
            : MessageBoxResult.OK;
        if (DataContext is MessageBoxViewModel viewModel)
        {
            viewModel.Result = result;
        }

        DialogResult = result is MessageBoxResult.OK or MessageBoxResult.Yes;
    }
}
