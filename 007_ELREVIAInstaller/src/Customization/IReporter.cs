/*
 * Receives error messages, each tagged with a section name, through one callback.
 */
using Microsoft.Win32;

namespace ELREVIA.Installer.Customization
{
    public interface IReporter
    {
        void OnError(string section, string message);
    }

}
