/*
 * Declares one parameterless Cleanup method; IViewModelCollection inherits it.
 */
namespace ELREVIA.Installer.WPF.ViewModels.Interfaces
{
    public interface ICleanup
    {
        void Cleanup();
    }
}
