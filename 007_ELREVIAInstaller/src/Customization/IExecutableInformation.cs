/*
 * Read-only description of an executable: an optional signing certificate plus name, version and
 * company strings.
 */
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.Installer.Customization
{
    public interface IExecutableInformation
    {
        X509Certificate? Certificate { get; }
        string Name { get; }
        string Version { get; }
        string Company { get; }
    }
}
