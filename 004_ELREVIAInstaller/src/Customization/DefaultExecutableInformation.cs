/*
 * Plain settable holder for the signing certificate and the product name, version and company read
 * from an executable.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.Installer.Customization
{
    public class DefaultExecutableInformation : IExecutableInformation
    {
        public X509Certificate Certificate { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Company { get; set; }
    }
}
