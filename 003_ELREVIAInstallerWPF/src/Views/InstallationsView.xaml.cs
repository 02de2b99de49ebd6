/*
 * Code-behind of the installations page: the view model arrives through the constructor, and two
 * click handlers act on the clicked card.
 */
using System.Windows;
using System.Windows.Controls;
using ELREVIA.Installer.WPF.Interfaces;
using Microsoft.Win32;

namespace ELREVIA.Installer.WPF.Views;

/// <summary>
/// Overview page with a card per installation.
/// </summary>
public partial class InstallationsView : UserControl
{
    public InstallationsView(IInstallationsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnOpenProject(object sender, RoutedEventArgs e)
    {
        // The sender's DataContext is its card; nothing is executed if the file dialog is
        // cancelled.
        var card = (IInstallationCardViewModel)((FrameworkElement)sender).DataContext;
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog() == true)
        {
            card.OpenCommand.Execute(new OpenCommandParameter { Installation = card.Installation, Project = dialog.FileName });
        }
    }

    private void OnOpenMenu(object sender, RoutedEventArgs e)
    {
        var menu = ((FrameworkElement)sender).ContextMenu;
        // Setting the target places the menu at the clicked element.
        menu.PlacementTarget = (UIElement)sender;
        menu.IsOpen = true;
    }
}
