/*
 * Opens a zip archive and, unless it is being created or verification is off, checks its signature
 * block once in the constructor. Verify decodes the CMS block and checks the first signer's
 * signature. It then compares the signed content with a manifest that SignatureManifest recomputes
 * from the entries, and lets VerifyTimestamp check an optional timestamp attribute. Each finding
 * adds a flag to one result value, which becomes VerificationState and from which IsVerified is
 * derived. A missing block leaves all of these at their defaults.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ELREVIA.AuthZipArchive.Verification;

namespace ELREVIA.AuthZipArchive
{
    /// <summary>
    /// A zip archive that may carry a signature block (<see cref="SignatureManifest.EntryName"/>): a CMS SignedData
    /// over the manifest of all other entries, optionally with an RFC 3161 timestamp token as unsigned attribute.
    /// Opening with verification reads the block and checks the signature, the entries' digests and the timestamp.
    /// </summary>
    public class AuthZipArchive : ZipArchive
    {
        private const string TimestampTokenOid = "1.2.840.113549.1.9.16.2.14";

        public AuthZipArchive(Stream stream, ZipArchiveMode mode)
            : this(stream, mode, false, null, true)
        {
        }

        public AuthZipArchive(Stream stream, ZipArchiveMode mode, bool leaveOpen, Encoding? entryNameEncoding, bool verify)
            : base(stream, mode, leaveOpen, entryNameEncoding)
        {
            // Create mode has no entries to read yet, so verification is skipped there.
            if (verify && mode != ZipArchiveMode.Create)
                Verify();
        }

        /// <summary>The archive carries a signature block.</summary>
        public bool SupportsVerification { get; private set; }

        /// <summary>The signature and every entry's digest check out (and the timestamp, if there is one).</summary>
        public bool IsVerified { get; private set; }

        public X509Certificate2? Certificate { get; private set; }

        public X509Certificate2? TSACertificate { get; private set; }

        /// <summary>Local time of the timestamp; <see cref="DateTime.MinValue"/> when not timestamped.</summary>
        public DateTime Timestamp { get; private set; } = DateTime.MinValue;

        /// <summary>Null when the archive was not verified or has no signature block.</summary>
        public AuthZipArchiveVerificationState? VerificationState { get; private set; }

        private void Verify()
        {
            var signatureEntry = GetEntry(SignatureManifest.EntryName);
            if (signatureEntry == null)
                return;

            // Set before any check, so it stays true even when the block turns out to be
            // unreadable.
            SupportsVerification = true;
            var result = AuthZipArchiveVerificationResult.None;
            try
            {
                var cms = new SignedCms();
                using (var s = signatureEntry.Open())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // Decode takes the whole block as one byte array, hence the copy into memory
                    // first.
                    cms.Decode(ms.ToArray());
                }
                var signer = cms.SignerInfos[0];
                Certificate = signer.Certificate ?? throw new CryptographicException("The signature block has no signer certificate.");
                // True means only the signature is checked; the certificate chain is not built or
                // validated here.
                signer.CheckSignature(true);

                // The manifest rehashes every entry, so this reads all archive content; any added,
                // removed or changed entry changes its bytes.
                if (cms.ContentInfo.Content.AsSpan().SequenceEqual(SignatureManifest.Compute(Entries)))
                    result |= AuthZipArchiveVerificationResult.SignatureBlockDataComplete;
                else
                    result |= AuthZipArchiveVerificationResult.SignatureBlockDataDigestMismatch;

                result |= VerifyTimestamp(cms, signer);

                var now = DateTime.Now;
                // Checked against the current local time, not the timestamp; this flag alone does
                // not clear IsVerified.
                if (now < Certificate.NotBefore || now > Certificate.NotAfter)
                    result |= AuthZipArchiveVerificationResult.SignatureBlockDataCertExpired;
            }
            catch (CryptographicException)
            {
                // A decode failure, a missing certificate and a wrong signature all end here, so
                // no later flags are added.
                result |= AuthZipArchiveVerificationResult.SignatureBlockDataInvalid;
            }

            VerificationState = new AuthZipArchiveVerificationState(result);
            // Example: Complete|Timestamped|CertExpired (19) gives true, while
            // Complete|TimestampInvalid (33) gives false.
            IsVerified = result.HasFlag(AuthZipArchiveVerificationResult.SignatureBlockDataComplete) &&
                         (result & (AuthZipArchiveVerificationResult.SignatureBlockDataDigestMismatch |
                                    AuthZipArchiveVerificationResult.SignatureBlockDataTimestampInvalid |
                                    AuthZipArchiveVerificationResult.SignatureBlockDataInvalid)) == 0;
        }

        private AuthZipArchiveVerificationResult VerifyTimestamp(SignedCms cms, SignerInfo signer)
        {
            // A missing timestamp attribute is not a failure; only one that is present but bad
            // sets TimestampInvalid.
            var attribute = signer.UnsignedAttributes.Cast<CryptographicAttributeObject>().FirstOrDefault(a => a.Oid.Value == TimestampTokenOid);
            if (attribute == null)
                return AuthZipArchiveVerificationResult.None;

            // The token must be a single value that decodes and whose signature covers this
            // signer's signature.
            if (attribute.Values.Count == 1 &&
                Rfc3161TimestampToken.TryDecode(attribute.Values[0].RawData, out var token, out _) &&
                token!.VerifySignatureForSignerInfo(signer, out var tsaCertificate, cms.Certificates))
            {
                TSACertificate = tsaCertificate;
                Timestamp = token.TokenInfo.Timestamp.LocalDateTime;
                return AuthZipArchiveVerificationResult.SignatureBlockDataCompleteTimestamped;
            }
            return AuthZipArchiveVerificationResult.SignatureBlockDataTimestampInvalid;
        }
    }
}
