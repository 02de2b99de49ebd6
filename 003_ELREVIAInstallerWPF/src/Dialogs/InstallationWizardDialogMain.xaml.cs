using System.Windows;
using ELREVIA.Installer.WPF.Interfaces;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Installation wizard: package overview, progress and result.
/// </summary>
public partial class InstallationWizardDialogMain : Window
{
    public InstallationWizardDialogMain(IInstallationWizardMainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
