/*
 * Gathers what is known about a package's signing certificate for display. That covers the signer
 * certificate and its raw bytes, an optional timestamp-authority certificate and timestamp, the
 * built chain, and a verification state that callers set afterwards. One constructor parses raw
 * bytes from a CertificateInfo, and the other takes certificates that are already parsed. In both,
 * a timestamp is kept only if X509Certificate2.Verify() passes on the TSA certificate; otherwise
 * TSATimestamp stays DateTime.MinValue. Errors during timestamp parsing and chain building are
 * swallowed, so the object may hold partial data instead of throwing.
 */
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Org.BouncyCastle.Tsp;

namespace ELREVIA.Installer.Models
{
    public sealed class CertificateInformation
    {
        public Guid Id { get; }
        public Version Version { get; }
        /// <summary>
        /// DateTime.MinValue stands for "no verified timestamp" and stays in place whenever the
        /// timestamp steps are skipped or fail.
        /// </summary>
        public DateTime TSATimestamp { get; } = DateTime.MinValue;
        public System.Security.Cryptography.X509Certificates.X509Certificate2 Certificate { get; }
        public byte[] CertificateBase64 { get; }
        public System.Security.Cryptography.X509Certificates.X509Certificate2 TSACertificate { get; }
        public byte[] TSACertificateBase64 { get; }
        /// <summary>
        /// Created empty up front, so Chain is never null, even when certificateInfo is null or
        /// building the chain throws.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection Chain { get; } = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();

        public SignatureVerificationStates VerificationState { get; set; }

        public CertificateInformation(Guid id, Version version, CertificateInfo certificateInfo)
        {
            Id = id;
            Version = version;
            // With a null certificateInfo, every certificate field stays null and Chain stays
            // empty.
            if (certificateInfo != null)
            {
                // This parse sits outside any try block, so unreadable certificate bytes throw out
                // of the constructor.
                Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateInfo.Certificate);
                CertificateBase64 = certificateInfo.Certificate;
                // Both the TSA certificate and the timestamp token must be present; if either is
                // missing, no TSA data is stored.
                if (certificateInfo.TsaCertificate != null && certificateInfo.TsaTimestamp != null)
                {
                    TSACertificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateInfo.TsaCertificate);
                    TSACertificateBase64 = certificateInfo.TsaCertificate;
                    try
                    {
                        if (certificateInfo.TsaTimestamp != null && TSACertificate.Verify())
                        {
                            // Uses BouncyCastle to read the bytes as an RFC 3161 time-stamp
                            // response and takes its GenTime; a parse error or a throwing Verify
                            // is caught below and leaves MinValue.
                            TimeStampResponse timestamp = new TimeStampResponse(certificateInfo.TsaTimestamp);
                            DateTime tsa = timestamp.TimeStampToken.TimeStampInfo.GenTime.ToLocalTime();// not checked - we just want to show it...
                            TSATimestamp = tsa;
                        }
                    }
                    catch { }
                }

                try
                {
                    System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain();
                    // The boolean result of Build is discarded, so the chain elements are copied
                    // even when the chain is not valid, and Chain may hold only part of it.
                    _ = chain.Build(Certificate);
                    foreach (var certificate in chain.ChainElements)
                    {
                        Chain.Add(certificate.Certificate);
                    }
                }
                catch { }
            }
        }

        public CertificateInformation(Guid id, Version version, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, byte[] certificateBase64, System.Security.Cryptography.X509Certificates.X509Certificate2 tsaCertificate, byte[] tsaCertificateBase64, DateTime timeStamp)
        {
            Id = id;
            // A null version becomes Version 0.0.
            Version = version ?? new Version();
            Certificate = certificate;
            CertificateBase64 = certificateBase64;
            TSACertificate = tsaCertificate;
            TSACertificateBase64 = tsaCertificateBase64;
            try
            {
                // The given timeStamp is kept only when a TSA certificate exists and verifies;
                // otherwise TSATimestamp remains MinValue.
                if (TSACertificate != null && TSACertificate.Verify())
                {
                    TSATimestamp = timeStamp;
                }

            }
            catch { }
        }
    }
}
