/*
 * A handler with an Identifier that reads an executable's information from its path, possibly
 * returning null.
 */
using ELREVIA.Installer.Customization;

namespace ELREVIA.Installer.Customization
{
    public interface IExecutableHandlerProvider
    {
        IExecutableInformation? GetExecutableInformation(string pathToExecutable);
        string Identifier { get; }
    }
}
