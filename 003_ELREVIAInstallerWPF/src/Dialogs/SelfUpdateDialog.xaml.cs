using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Offers the update of the installer with its teaser notes.
/// </summary>
public partial class SelfUpdateDialog : Window
{
    public SelfUpdateDialog(SelfUpdateViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        teaserNotes.CoreWebView2InitializationCompleted += (_, e) => viewModel.WebViewInitialized(e);
    }

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
