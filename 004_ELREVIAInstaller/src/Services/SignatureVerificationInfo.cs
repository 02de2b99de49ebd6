/*
 * Gathers a signature's certificate, timestamp authority certificate and timestamp, and works out
 * whether the signature is verified and whether its certificate counts as expired. One constructor
 * reads these from a signed archive, and the other takes them directly and checks the chain
 * itself. In both, any exception during validation leaves IsVerified false. Both finish through
 * ValidateExpiration, where a valid timestamp can clear an expiry. Without a certificate or
 * archive support, every property keeps its default.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using ELREVIA.AuthZipArchive;

namespace ELREVIA.Installer.Services
{
    internal sealed class SignatureVerificationInfo
    {
        internal bool SupportsVerification { get; }

        internal DateTime Timestamp { get; } = DateTime.MinValue;

        public bool IsVerified { get; }

        public bool IsExpired { get; set; }

        internal X509Certificate2 Certificate { get; }

        internal bool SupportsTimestamping { get; }

        internal X509Certificate2 TSACertificate { get; }



        public SignatureVerificationInfo(AuthZipArchive.AuthZipArchive zipArchive)
        {
            IsExpired = false;

            if (zipArchive.SupportsVerification)
            {
                SupportsVerification = zipArchive.SupportsVerification;
                Certificate = zipArchive.Certificate;
                TSACertificate = zipArchive.TSACertificate;
                Timestamp = zipArchive.Timestamp;

                AuthZipArchiveVerificationState verificationState = zipArchive.VerificationState;
                // Timestamping is recognised only when the archive state carries the
                // complete-and-timestamped flag; a null state leaves it false.
                if (verificationState is not null && ((int)verificationState.State & (int)AuthZipArchiveVerificationResult.SignatureBlockDataCompleteTimestamped) != 0)
                    SupportsTimestamping = true;

                try
                {
                    var col = new X509Certificate2Collection(zipArchive.Certificate);
                    SecurityManager.ValidateCertificates(X509UseCase.DigitalSignature, col, col[0].NotAfter);
                    IsVerified = zipArchive.IsVerified;
                    if (IsVerified)
                    {
                        AuthZipArchiveVerificationState state = zipArchive.VerificationState;
                        // Expiry here comes from the archive's own verification flags and is
                        // examined only when the archive reports the signature verified.
                        if (((int)state.State & (int)AuthZipArchiveVerificationResult.SignatureBlockDataCertExpired) != 0)
                            IsExpired = true;
                        ValidateExpiration(TSACertificate, Timestamp);
                    }
                }
                catch
                {
                    IsVerified = false;
                }
            }
        }

        public SignatureVerificationInfo(X509Certificate2 certificate, X509Certificate2 tsaCertificate, DateTime timestamp)
        {
            IsExpired = false;

            if (certificate != null)
            {
                SupportsVerification = true;
                Certificate = certificate;
                TSACertificate = tsaCertificate;
                Timestamp = timestamp;

                // Runs after TSACertificate and Timestamp are assigned, because the helper reads
                // those properties.
                SupportsTimestamping = SignatureBlockVerifier_SupportsTimestamping();

                try
                {
                    // Set before validation and reset in the catch, so it stays true only if
                    // validation and the expiry checks raise nothing.
                    IsVerified = true;
                    var col = new X509Certificate2Collection(certificate);
                    SecurityManager.ValidateCertificates(X509UseCase.DigitalSignature, col, col[0].NotAfter);
                    // A certificate whose chain fails to verify counts as expired unless its
                    // subject and issuer bytes match, which marks it as self-signed.
                    if (!Certificate.Verify() && !SignatureBlockVerifier_IsSelfSigned(Certificate))
                        IsExpired = true;
                    ValidateExpiration(tsaCertificate, timestamp);
                }
                catch
                {
                    IsVerified = false;
                }
            }
        }

        /// <summary>
        /// First, an expiry is cleared when the signing timestamp lies within the certificate's
        /// validity range. Then, if the certificate is not expired and the timestamp authority
        /// certificate is untrusted and self-signed, expiry is set again whenever the current time
        /// falls outside that range. For example, a lapsed certificate timestamped while still
        /// valid by a trusted authority ends up not expired.
        /// </summary>
        private void ValidateExpiration(X509Certificate2 tsaCertificate, DateTime timestamp)
        {
            if (IsExpired && SupportsTimestamping)
            {
                if ((timestamp >= Certificate.NotBefore) &&
                    (timestamp <= Certificate.NotAfter))
                {
                    IsExpired = false;
                }
            }

            if (!IsExpired &&
                SupportsTimestamping &&
                SecurityManager.IsUntrustedSelfSignedCertificate(tsaCertificate))
            {
                // If the code signing certificate expired but the file was timestamped
                // when the certificate was still valid, we need to check whether
                // the timestamping certificate was self-signed and untrusted
                // In this case we set the expired flag as well
                if ((DateTime.Now < Certificate.NotBefore) ||
                    (DateTime.Now > Certificate.NotAfter))
                {
                    IsExpired = true;
                }
            }
        }

        private bool SignatureBlockVerifier_SupportsTimestamping()
        {
            // Timestamping counts only with a real timestamp (not MinValue) and a timestamp
            // authority certificate that passes its own chain check.
            return this.Timestamp != DateTime.MinValue && this.TSACertificate != null && this.TSACertificate.Verify();
        }

        private static bool SignatureBlockVerifier_IsSelfSigned(X509Certificate2 cert)
        {
            return cert != null &&
                Enumerable.SequenceEqual(cert.SubjectName.RawData, cert.IssuerName.RawData);
        }
    }
}
