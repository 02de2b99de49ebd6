using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.ViewModels.InstallationEditor;

/// <summary>
/// Opens the installation editor for an installation; the editor adds the add-ons the user keeps
/// to SelectedAddOns, the caller's own list.
/// </summary>
public sealed class InstallationEditorParameters
{
    public InstallationEditorParameters(Installation installation, List<AddOn> selectedAddOns)
    {
        Installation = installation;
        SelectedAddOns = selectedAddOns;
    }

    public Installation Installation { get; }

    public List<AddOn> SelectedAddOns { get; }
}
