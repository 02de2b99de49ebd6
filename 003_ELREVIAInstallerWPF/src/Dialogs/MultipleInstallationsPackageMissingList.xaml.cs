using System.Windows;
using System.Windows.Controls;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Lists, per installation, the packages that are missing. The view is kept, so each activation
/// brings its own view model.
/// </summary>
public partial class MultipleInstallationsPackageMissingList : UserControl, IActivatable
{
    public MultipleInstallationsPackageMissingList()
    {
        InitializeComponent();
    }

    public Task ActivateAsync(object parameter)
    {
        Dispatcher.Invoke(() => DataContext = parameter);
        return Task.CompletedTask;
    }

    public void Standby()
    {
    }

    private void OnOk(object sender, RoutedEventArgs e) => Window.GetWindow(this)!.DialogResult = true;
}
