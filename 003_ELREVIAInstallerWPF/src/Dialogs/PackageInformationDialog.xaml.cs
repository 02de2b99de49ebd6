using System.Windows;
using ELREVIA.Installer.WPF.ViewModels.PackageInformation;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Installation log, license and signature of an installed package.
/// </summary>
public partial class PackageInformationDialog : Window
{
    public PackageInformationDialog(PackageInformationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
