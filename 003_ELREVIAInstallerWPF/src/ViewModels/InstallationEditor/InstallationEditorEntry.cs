using CommunityToolkit.Mvvm.ComponentModel;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels.InstallationEditor;

/// <summary>
/// One add-on row of the installation editor. Changing Selected raises SelectedChanged with the
/// new value.
/// </summary>
public sealed class InstallationEditorEntry : ObservableObject
{
    private bool _selected;
    private bool _isUnresolvedDependency;
    private bool _unresolvedDependencies;

    public InstallationEditorEntry(AddOn addOn, bool selected)
    {
        AddOn = addOn;
        _selected = selected;
    }

    public event EventHandler<bool> SelectedChanged;

    public AddOn AddOn { get; }

    public bool Selected
    {
        get => _selected;
        set
        {
            if (SetProperty(ref _selected, value))
            {
                SelectedChanged?.Invoke(this, value);
            }
        }
    }

    /// <summary>
    /// True while a selected add-on needs this one and it is not selected.
    /// </summary>
    public bool IsUnresolvedDependency
    {
        get => _isUnresolvedDependency;
        set => SetProperty(ref _isUnresolvedDependency, value);
    }

    /// <summary>
    /// True while this add-on needs add-ons that are not selected.
    /// </summary>
    public bool UnresolvedDependencies
    {
        get => _unresolvedDependencies;
        set => SetProperty(ref _unresolvedDependencies, value);
    }
}
