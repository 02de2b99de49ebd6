/*
 * Describes the installation editor: a checkable list of add-on entries with an all-checked
 * toggle, navigation through dependency errors by current error and index with next and previous
 * commands, an OK command with its enabled flag, and loading progress given as add-ons to load,
 * add-ons loaded and the one currently loading.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels;
using ELREVIA.Installer.WPF.ViewModels.InstallationEditor;
using System.Collections.ObjectModel;

namespace ELREVIA.Installer.WPF.Interfaces;

public interface IInstallationEditorViewModel
{
    ObservableCollection<InstallationEditorEntry> AddOns { get; }
    bool AllChecked { get; set; }
    PackageDependency? CurrentError { get; set; }
    int CurrentErrorIndex { get; set; }
    bool HasDependencyErrors { get; }
    bool OkButtonEnabled { get; }
    IAsyncCommand? NextError { get; set; }
    IAsyncCommand? PreviousError { get; set; }
    IAsyncCommand? OkCommand { get; set; }
    InstallationEditorEntry? ScrollToItemInDataGrid { get; set; }
    bool IsLoadingDependencies { get; set; }
    int AddOnsToLoad { get; set; }
    int LoadedAddOns { get; set; }
    string? CurrentlyLoadingAddOn { get; set; }
    AddOn? SelectedDependencyItem { get; set; }
    string DependencyErrorCountText { get; }
}
