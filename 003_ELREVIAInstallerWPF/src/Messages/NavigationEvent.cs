/*
 * Kinds of navigation event; None comes first, so it is the default value 0.
 */
namespace ELREVIA.Installer.WPF.Messages
{
    public enum NavigationEvent
    {
        None,
        PageChange,
        ShowWindow,
        ShowDialog,
        CloseDialog
    }
}
