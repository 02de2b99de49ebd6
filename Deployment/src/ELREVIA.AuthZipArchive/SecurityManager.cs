/*
 * Checks certificates used for package signing. ValidateCertificates throws when any certificate
 * of the chain is outside its validity period at the reference time, or when a present key usage
 * or extended key usage of the first certificate excludes code signing. IsSelfSignedCertificate
 * compares the raw subject and issuer names and then looks up the thumbprint in the current-user
 * and local-machine root stores. IsUntrustedSelfSignedCertificate combines both of its results.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ELREVIA.AuthZipArchive
{
    /// <summary>Checks of package signing certificates.</summary>
    public static class SecurityManager
    {
        /// <summary>
        /// Object identifier of the code-signing extended key usage, matched against each EKU value
        /// of the end certificate.
        /// </summary>
        private const string CodeSigningOid = "1.3.6.1.5.5.7.3.3";

        /// <summary>
        /// Throws a <see cref="CryptographicException"/> when a certificate of <paramref name="chain"/> is not valid at
        /// <paramref name="referenceTime"/> or the first (end) certificate does not fit <paramref name="useCase"/>.
        /// </summary>
        public static void ValidateCertificates(X509UseCase useCase, X509Certificate2Collection chain, DateTime referenceTime)
        {
            if (chain == null || chain.Count == 0)
                throw new ArgumentException("No certificate to validate.", nameof(chain));

            foreach (var cert in chain)
            {
                // Bounds are inclusive, so a reference time equal to NotBefore or NotAfter passes;
                // every certificate of the chain is checked, not only the end one.
                if (referenceTime < cert.NotBefore || referenceTime > cert.NotAfter)
                    throw new CryptographicException(
                        $"{cert.Subject} (serialNumber {cert.SerialNumber}) validity period {cert.NotBefore}-{cert.NotAfter} doesn't include {referenceTime}.");
            }

            var endCert = chain[0];
            if (useCase == X509UseCase.DigitalSignature)
            {
                var keyUsage = endCert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
                // A certificate without a key usage extension is accepted; only a present
                // extension lacking the digital-signature bit fails.
                if (keyUsage != null && !keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
                    throw new CryptographicException(
                        $"The certificate {endCert.Subject} (serialNumber {endCert.SerialNumber}) does not allow digital signatures.");

                var eku = endCert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
                // As with key usage, a missing EKU extension passes, while a present one must list
                // code signing among its usages.
                if (eku != null && !eku.EnhancedKeyUsages.Cast<Oid>().Any(o => o.Value == CodeSigningOid))
                    throw new CryptographicException(
                        $"The certificate {endCert.Subject} (serialNumber {endCert.SerialNumber}) expects an extended key usage (EKU) of code signing ({CodeSigningOid}).");
            }
        }

        /// <summary>
        /// Whether <paramref name="cert"/> is self-signed (issuer name equals subject name);
        /// <paramref name="isTrusted"/> tells whether it is then in a local trusted root store.
        /// </summary>
        public static bool IsSelfSignedCertificate(X509Certificate2 cert, out bool isTrusted)
        {
            isTrusted = false;
            // The encoded names must match byte for byte; no signature check is made, so any
            // certificate whose issuer encoding equals its subject encoding counts as self-signed.
            if (cert == null || !cert.SubjectName.RawData.AsSpan().SequenceEqual(cert.IssuerName.RawData))
                return false;

            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                try
                {
                    using var store = new X509Store(StoreName.Root, location);
                    // OpenExistingOnly keeps a missing store from being created; a
                    // CryptographicException from opening or searching only skips that location.
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0)
                    {
                        isTrusted = true;
                        break;
                    }
                }
                catch (CryptographicException)
                {
                }
            }
            // True for any self-signed certificate, trusted or not; isTrusted carries the
            // difference.
            return true;
        }

        public static bool IsUntrustedSelfSignedCertificate(X509Certificate2 cert)
        {
            return IsSelfSignedCertificate(cert, out bool isTrusted) && !isTrusted;
        }
    }
}
