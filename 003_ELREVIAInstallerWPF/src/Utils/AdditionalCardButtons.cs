using System.Collections.Concurrent;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// Which of the optional installation card buttons are shown; all are on until the customization
/// switches some off.
/// </summary>
public static class AdditionalCardButtons
{
    public static IDictionary<IAdditionalCardButtons.AvailableButtons, bool> AdditionalButtons { get; } =
        new ConcurrentDictionary<IAdditionalCardButtons.AvailableButtons, bool>(
            Enum.GetValues<IAdditionalCardButtons.AvailableButtons>().ToDictionary(b => b, _ => true));
}
