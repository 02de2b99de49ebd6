/*
 * Reports how a signed package or a supplied certificate checks out, as a set of combined
 * verification flags. Both public methods build a SignatureVerificationInfo, either from the
 * values passed in or from the signature data of an archive opened over the package file. They
 * then pass it to one shared helper, which starts from Signed and adds flags for successful
 * verification, expiry and a self-signed or untrusted certificate. A missing certificate, or an
 * archive that offers no verification, yields None instead.
 */
using ELREVIA.AuthZipArchive;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.Installer.Services
{
    public sealed class CertificateService : ICertificateService
    {
        /// <summary>
        /// Returns None only for a null certificate; otherwise the shared helper decides, so the
        /// result always includes Signed.
        /// </summary>
        public Deployment.Repository.Package.SignatureVerificationStates VerifyPackageCertificates(X509Certificate2 certificate, X509Certificate2 tsaCertificate, DateTime tsaTimeStamp)
        {
            // No package certificate? There's nothing to verify.
            if (certificate == null)
                return Deployment.Repository.Package.SignatureVerificationStates.None;

            SignatureVerificationInfo psvi = new SignatureVerificationInfo(certificate, tsaCertificate, tsaTimeStamp);
            return GetVerificationState(certificate, psvi);
        }

        public Deployment.Repository.Package.SignatureVerificationStates VerifyPackageFile(string packageFile, out X509Certificate2 certificate, out DateTime tsaTimeStamp, out X509Certificate2 tsaCertificate)
        {
            if (packageFile == null)
                throw new ArgumentNullException("packageFile");

            using (FileStream fs = new FileStream(packageFile, FileMode.Open, FileAccess.Read))
            using (AuthZipArchive.AuthZipArchive za = new AuthZipArchive.AuthZipArchive(fs, ZipArchiveMode.Read, true, null, true))
            {
                SignatureVerificationInfo psvi = new SignatureVerificationInfo(za);

                // The out values are assigned before the support check, so the caller receives
                // them even when None is returned.
                certificate = psvi.Certificate;
                tsaTimeStamp = psvi.Timestamp;
                tsaCertificate = psvi.TSACertificate;

                if (!psvi.SupportsVerification)
                    return Deployment.Repository.Package.SignatureVerificationStates.None;

                return GetVerificationState(certificate, psvi);
            }
        }

        private static Deployment.Repository.Package.SignatureVerificationStates GetVerificationState(X509Certificate2 certificate, SignatureVerificationInfo psvi)
        {
            Deployment.Repository.Package.SignatureVerificationStates result = Deployment.Repository.Package.SignatureVerificationStates.Signed;

            if (psvi.IsVerified)
                result |= Deployment.Repository.Package.SignatureVerificationStates.VerificationSucceeded;

            if (psvi.IsExpired)
                result |= Deployment.Repository.Package.SignatureVerificationStates.CertificateExpired;

            // A self-signed certificate that the security manager reports as untrusted gets both
            // flags; for example, a verified, untrusted self-signed certificate yields Signed,
            // VerificationSucceeded, CertificateSelfSigned and CertificateNotTrusted.
            if (SecurityManager.IsSelfSignedCertificate(certificate, out bool isTrusted))
            {
                result |= Deployment.Repository.Package.SignatureVerificationStates.CertificateSelfSigned;
                if (!isTrusted)
                    result |= Deployment.Repository.Package.SignatureVerificationStates.CertificateNotTrusted;
            }

            return result;
        }
    }
}
