using System.Windows;
using ELREVIA.Installer.WPF.ViewModels;

namespace ELREVIA.Installer.WPF.Dialogs;

/// <summary>
/// Lets the user choose a project to open after an installation.
/// </summary>
public partial class SelectProjectDialog : Window
{
    public SelectProjectDialog()
    {
        InitializeComponent();
    }

    private void OnProjectSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DataContext is SelectProjectViewModel viewModel && e.AddedItems.Count > 0)
        {
            viewModel.SelectedProject = e.AddedItems[0] as string;
        }
    }
}
