/*
 * Reads an executable's signing certificate and its version resource, then wraps the product name,
 * product version and company into a DefaultExecutableInformation. Any failure outside the
 * signature read makes the method return null instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.Installer.Customization
{
    /// <summary>
    /// An implementation of <see cref="IExecutableHandlerProvider"/> which retrieves informations from the signature and the version information of the executable
    /// </summary>
    public class DefaultExecutableHandler : IExecutableHandlerProvider
    {
        public IExecutableInformation GetExecutableInformation(string pathToExecutable)
        {
            try
            {
                // This stays null when the file has no readable signature. The inner catch
                // swallows that failure so the version data is still returned, just without a
                // certificate.
                X509Certificate publisher = null;
                try
                {
                    publisher = X509Certificate.CreateFromSignedFile(pathToExecutable);
                }
                catch { }

                // If reading the version resource fails, for example because the file is missing,
                // the outer catch handles it and the method returns null.
                var versionInfo = FileVersionInfo.GetVersionInfo(pathToExecutable);

                return new DefaultExecutableInformation
                {
                    Certificate = publisher,
                    Name = versionInfo.ProductName,
                    Version = versionInfo.ProductVersion,
                    Company = versionInfo.CompanyName
                };
            }
            catch
            {
            }

            return null;
        }

        public string Identifier => null;
    }
}
