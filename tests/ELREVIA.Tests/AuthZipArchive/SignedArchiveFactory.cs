/*
 * Builds fixtures for signed-archive tests: ECDSA P-256 certificates, zip archives of text
 * entries, and a CMS signature entry over the manifest that SignatureManifest computes from an
 * archive's entries. Sign takes a path from MakeArchive and a signer from MakeCertificate; an
 * optional TSA certificate adds an RFC 3161 timestamp token to the signature as an unsigned
 * attribute.
 */
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ELREVIA.AuthZipArchive.Verification;

namespace ELREVIA.Tests.AuthZipArchive
{
    /// <summary>Makes test certificates and signed archives in the format AuthZipArchive reads.</summary>
    internal static class SignedArchiveFactory
    {
        public static X509Certificate2 MakeCertificate(string name, DateTimeOffset notBefore, DateTimeOffset notAfter,
            string eku = "1.3.6.1.5.5.7.3.3", X509Certificate2? issuer = null, bool isCa = false)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var req = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
            // The EKU extension is marked critical only when the EKU is the time-stamping OID; the
            // code-signing default and any other EKU stay non-critical.
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid(eku) }, eku == "1.3.6.1.5.5.7.3.8"));
            // A CA gets basic constraints with CA true and no path length limit, marked critical.
            if (isCa)
                req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            if (issuer == null)
                return req.CreateSelfSigned(notBefore, notAfter);
            // Issuing needs an issuer with a private key, and .NET rejects a validity window
            // outside the issuer's. The serial is 8 bytes of a new GUID; Create returns the
            // certificate without the key, so CopyWithPrivateKey attaches it and the keyless copy
            // is disposed.
            using var cert = req.Create(issuer, notBefore, notAfter, Guid.NewGuid().ToByteArray()[..8]);
            return cert.CopyWithPrivateKey(key);
        }

        public static string MakeArchive(string folder, params (string name, string text)[] entries)
        {
            var path = Path.Combine(folder, Guid.NewGuid() + ".package");
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (name, text) in entries)
            {
                // Disposing the writer at the end of each iteration closes the entry stream, which
                // Create mode requires before the next CreateEntry.
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(text);
            }
            return path;
        }

        /// <summary>Adds the signature entry; with a TSA certificate the signature gets a timestamp token of <paramref name="time"/>.</summary>
        public static void Sign(string path, X509Certificate2 signer, X509Certificate2? tsa = null, DateTimeOffset time = default)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Update);
            // The manifest is computed before the signature entry exists, so it covers only the
            // entries already in the archive; the content is embedded, not detached.
            var cms = new SignedCms(new ContentInfo(SignatureManifest.Compute(zip.Entries)));
            // Only the signer's certificate is embedded, not its issuer chain.
            cms.ComputeSignature(new CmsSigner(signer) { IncludeOption = X509IncludeOption.EndCertOnly });
            if (tsa != null)
                cms.SignerInfos[0].AddUnsignedAttribute(new AsnEncodedData("1.2.840.113549.1.9.16.2.14", MakeTimestampToken(cms.SignerInfos[0], tsa, time)));
            using var s = zip.CreateEntry(SignatureManifest.EntryName).Open();
            s.Write(cms.Encode());
        }

        /// <summary>An RFC 3161 token (TSTInfo signed with an ESS signing-certificate-v2 attribute) over the signer's signature.</summary>
        private static byte[] MakeTimestampToken(SignerInfo signer, X509Certificate2 tsa, DateTimeOffset time)
        {
            var tst = new AsnWriter(AsnEncodingRules.DER);
            using (tst.PushSequence())
            {
                // TSTInfo: version 1, policy OID, messageImprint (SHA-256 AlgorithmIdentifier
                // without parameters, then the hash of the signer's signature bytes), serial
                // number, and genTime without fractional seconds.
                tst.WriteInteger(1);
                tst.WriteObjectIdentifier("1.2.3.4");
                using (tst.PushSequence())
                {
                    using (tst.PushSequence())
                        tst.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1");
                    tst.WriteOctetString(SHA256.HashData(signer.GetSignature()));
                }
                tst.WriteInteger(42);
                tst.WriteGeneralizedTime(time, true);
            }
            var ess = new AsnWriter(AsnEncodingRules.DER);
            // SigningCertificateV2 holding one ESSCertIDv2 with only certHash, over the TSA
            // certificate's DER bytes; the hash algorithm is left out because SHA-256 is its
            // default.
            using (ess.PushSequence())
            using (ess.PushSequence())
            using (ess.PushSequence())
                ess.WriteOctetString(SHA256.HashData(tsa.RawData));

            var token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), tst.Encode()));
            var cmsSigner = new CmsSigner(tsa) { IncludeOption = X509IncludeOption.EndCertOnly };
            // The ESS attribute is signed, binding the TSA certificate into the token.
            cmsSigner.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", ess.Encode()));
            token.ComputeSignature(cmsSigner);
            return token.Encode();
        }
    }
}
