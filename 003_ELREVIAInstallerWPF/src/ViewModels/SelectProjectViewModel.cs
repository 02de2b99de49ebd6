/*
 * Backs a project-selection dialog: InfoText and Items, lists of names grouped under string keys,
 * are set at creation, and OK or Cancel close the dialog with true or false.
 */
using System.Collections.Generic;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.ViewModels;

public sealed class SelectProjectViewModel : ViewModelBase
{
    public string InfoText { get; init; }

    public string SelectedProject { get; set; }

    public List<KeyValuePair<string, List<string>>> Items { get; init; } = new();

    /// <summary>
    /// INavigator is resolved from the global service provider each time the command runs.
    /// </summary>
    public System.Windows.Input.ICommand OkCommand { get; } = new RelayCommand(() =>
            AppServices.ServiceProvider.GetRequiredService<INavigator>().CloseDialog(null, true));

    public System.Windows.Input.ICommand CancelCommand { get; } = new RelayCommand(() =>
            AppServices.ServiceProvider.GetRequiredService<INavigator>().CloseDialog(null, false));
}
