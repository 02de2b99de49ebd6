using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Interfaces;

/// <summary>
/// Opens a project with an installation (the card's open command).
/// </summary>
public sealed class OpenCommandParameter
{
    public Installation Installation { get; set; }

    public string Project { get; set; }
}
