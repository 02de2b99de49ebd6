/*
 * Declares one parameterless callback, OnUnloaded, that returns nothing.
 */
namespace ELREVIA.Installer.WPF.Interfaces
{
    public interface IViewUnloaded
    {
        void OnUnloaded();
    }
}
