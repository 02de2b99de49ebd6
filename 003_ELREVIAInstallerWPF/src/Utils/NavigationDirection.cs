/*
 * Two directions with Forward first, so Forward is the default value 0.
 */
namespace ELREVIA.Installer.WPF.Utils
{
    public enum NavigationDirection
    {
        Forward,
        Backward,
    }
}
