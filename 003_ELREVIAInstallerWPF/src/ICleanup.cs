/*
 * Declares one parameterless Cleanup method for implementing types to provide.
 */
namespace ELREVIA.Installer.WPF
{
    public interface ICleanup
    {
        void Cleanup();
    }
}
