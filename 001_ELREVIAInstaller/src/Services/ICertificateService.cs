/*
 * Declares how package signatures are checked: one method works on certificates already in hand,
 * the other reads them from a package file and hands them back through out parameters.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Deployment.Repository.Package;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Checks the signature certificates of packages.
    /// </summary>
    public interface ICertificateService
    {
        SignatureVerificationStates VerifyPackageCertificates(X509Certificate2 certificate, X509Certificate2 tsaCertificate, DateTime tsaTimeStamp);

        SignatureVerificationStates VerifyPackageFile(string packageFile, out X509Certificate2 certificate, out DateTime tsaTimeStamp, out X509Certificate2 tsaCertificate);
    }
}
