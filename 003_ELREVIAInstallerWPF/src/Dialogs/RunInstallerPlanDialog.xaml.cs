using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Runs an installer plan with elevated rights and shows its progress.
/// </summary>
public partial class RunInstallerPlanDialog : Window
{
    public RunInstallerPlanDialog(RunInstallerPlanViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private async void OnContentRendered(object sender, EventArgs e) => await ((RunInstallerPlanViewModel)DataContext).Start();
}
