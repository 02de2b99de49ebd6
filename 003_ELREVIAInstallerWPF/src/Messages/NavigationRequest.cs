/*
 * Navigation request kinds: None, the default value 0, and Perspective.
 */
namespace ELREVIA.Installer.WPF.Messages
{
    public enum NavigationRequest
    {
        None,

        Perspective,
    }
}
