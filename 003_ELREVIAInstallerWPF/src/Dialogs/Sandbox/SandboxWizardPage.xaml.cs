using System.Windows.Controls;
using ELREVIA.Installer.WPF.ViewModels.Wizard;

namespace ELREVIA.Installer.WPF.Dialogs.Sandbox;

/// <summary>
/// A page of the sandbox wizards showing the given wizard page view model.
/// </summary>
public partial class SandboxWizardPage : UserControl
{
    public SandboxWizardPage(IWizardPage viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
