/*
 * Exercises AuthZipArchive verification end to end. Each test builds a small package in its own
 * temporary folder and signs or alters it through SignedArchiveFactory and ZipFile. It then
 * reopens the package as an AuthZipArchive and checks the reported verification flags, signer,
 * timestamp and TSA certificate. The remaining tests call SecurityManager directly for the
 * validity period, the code-signing use and self-signed detection. Dispose deletes the temporary
 * folder after each test.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ELREVIA.AuthZipArchive;
using ELREVIA.AuthZipArchive.Verification;
using static ELREVIA.Tests.AuthZipArchive.SignedArchiveFactory;
using Archive = ELREVIA.AuthZipArchive.AuthZipArchive;
using R = ELREVIA.AuthZipArchive.AuthZipArchiveVerificationResult;

namespace ELREVIA.Tests.AuthZipArchive
{
    public sealed class AuthZipArchiveTests : IDisposable
    {
        /// <summary>
        /// The time-stamping extended key usage, passed to MakeCertificate so a certificate
        /// qualifies as timestamp authority; the non-timestamping test creates its TSA certificate
        /// without it.
        /// </summary>
        private const string TimeStamping = "1.3.6.1.5.5.7.3.8";
        /// <summary>
        /// Held in a static field, so the certificate validity periods and signing times of every
        /// test are measured from the same moment.
        /// </summary>
        private static readonly DateTimeOffset Now = DateTimeOffset.Now;
        private readonly string _dir = Directory.CreateTempSubdirectory("authzip").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private string MakePackage() => MakeArchive(_dir, ("manifest.xml", "<package/>"), ("bin/addon.dll", "code"));

        private static Archive Open(string path) =>
            new Archive(new FileStream(path, FileMode.Open, FileAccess.Read), ZipArchiveMode.Read, false, null, true);

        /// <summary>
        /// Adds an entry holding the text "patched". It is used to replace a signed entry, add an
        /// extra one, or give an unsigned package a signature entry that is not a signature.
        /// </summary>
        private static void Write(ZipArchive zip, string name)
        {
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write("patched");
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SignedArchive_VerifiesAndReportsSignerAndTimestamp(bool timestamped)
        {
            var signer = MakeCertificate("Signer", Now.AddDays(-1), Now.AddYears(1));
            var tsa = MakeCertificate("TSA", Now.AddDays(-1), Now.AddYears(1), TimeStamping);
            // A time of day with whole seconds on today's date, later compared in local time with
            // the archive's Timestamp.
            var time = new DateTimeOffset(Now.Year, Now.Month, Now.Day, 1, 2, 3, Now.Offset);
            var path = MakePackage();
            Sign(path, signer, timestamped ? tsa : null, time);

            using var zip = Open(path);

            Assert.True(zip.SupportsVerification);
            Assert.True(zip.IsVerified);
            Assert.Equal(signer.RawData, zip.Certificate!.RawData);
            // A plain signature gives only Complete, while a timestamped one sets Complete and
            // CompleteTimestamped together; without a timestamp, Timestamp is DateTime.MinValue
            // and TSACertificate is null.
            Assert.Equal(R.SignatureBlockDataComplete | (timestamped ? R.SignatureBlockDataCompleteTimestamped : 0), zip.VerificationState!.State);
            Assert.Equal(timestamped ? time.LocalDateTime : DateTime.MinValue, zip.Timestamp);
            Assert.Equal(timestamped ? tsa.Thumbprint : null, zip.TSACertificate?.Thumbprint);
        }

        [Theory]
        [InlineData("change")]
        [InlineData("add")]
        [InlineData("remove")]
        public void ArchiveChangedAfterSigning_FailsVerification(string change)
        {
            var path = MakePackage();
            Sign(path, MakeCertificate("Signer", Now.AddDays(-1), Now.AddYears(1)));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                // "change" deletes and rewrites bin/addon.dll, "add" keeps it and writes
                // extra.dll, and "remove" only deletes it; the signature entry is untouched in all
                // three.
                if (change != "add")
                    zip.GetEntry("bin/addon.dll")!.Delete();
                if (change != "remove")
                    Write(zip, change == "add" ? "extra.dll" : "bin/addon.dll");
            }

            using var archive = Open(path);

            Assert.True(archive.SupportsVerification);
            Assert.False(archive.IsVerified);
            // Each of the three alterations yields exactly DigestMismatch, with no other flag.
            Assert.Equal(R.SignatureBlockDataDigestMismatch, archive.VerificationState!.State);
        }

        [Fact]
        public void UnsignedArchive_SupportsNoVerification()
        {
            // The package was never signed, so it has no signature entry and reports neither a
            // state nor a certificate.
            using var zip = new Archive(File.OpenRead(MakePackage()), ZipArchiveMode.Read);

            Assert.False(zip.SupportsVerification);
            Assert.False(zip.IsVerified);
            Assert.Null(zip.VerificationState);
            Assert.Null(zip.Certificate);
        }

        [Fact]
        public void BrokenSignatureBlock_IsInvalid()
        {
            var path = MakePackage();
            // The package is unsigned, so this adds a signature entry whose plain-text content
            // cannot be read as a signature block.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
                Write(zip, SignatureManifest.EntryName);

            using var archive = Open(path);

            Assert.True(archive.SupportsVerification);
            Assert.False(archive.IsVerified);
            Assert.Equal(R.SignatureBlockDataInvalid, archive.VerificationState!.State);
        }

        [Fact]
        public void ExpiredSigner_SetsExpiredStateButStaysVerified()
        {
            var signer = MakeCertificate("Old signer", Now.AddDays(-30), Now.AddDays(-1));
            var tsa = MakeCertificate("TSA", Now.AddDays(-30), Now.AddYears(1), TimeStamping);
            var path = MakePackage();
            // The signer expired yesterday, but the timestamp ten days ago falls inside its
            // validity, so the archive stays verified with CertExpired added to both complete
            // flags.
            Sign(path, signer, tsa, Now.AddDays(-10));

            using var zip = Open(path);

            Assert.True(zip.IsVerified);
            Assert.Equal(R.SignatureBlockDataComplete | R.SignatureBlockDataCompleteTimestamped | R.SignatureBlockDataCertExpired,
                zip.VerificationState!.State);
        }

        [Fact]
        public void TimestampByNonTimestampingCertificate_IsInvalid()
        {
            var path = MakePackage();
            // The timestamp certificate lacks the time-stamping EKU, so verification fails with
            // TimestampInvalid set and no TSA certificate is reported.
            Sign(path, MakeCertificate("Signer", Now.AddDays(-1), Now.AddYears(1)),
                MakeCertificate("Not a TSA", Now.AddDays(-1), Now.AddYears(1)), Now);

            using var zip = Open(path);

            Assert.False(zip.IsVerified);
            Assert.True(zip.VerificationState!.State.HasFlag(R.SignatureBlockDataTimestampInvalid));
            Assert.Null(zip.TSACertificate);
        }

        /// <summary>
        /// The certificate is valid from yesterday for one year. Today with the code-signing EKU
        /// passes, a different EKU fails the EKU check, five days back precedes NotBefore, and 400
        /// days ahead passes NotAfter.
        /// </summary>
        [Theory]
        [InlineData(0, "1.3.6.1.5.5.7.3.3", true)]
        [InlineData(0, "1.3.6.1.5.5.7.3.1", false)]
        [InlineData(-5, "1.3.6.1.5.5.7.3.3", false)]
        [InlineData(400, "1.3.6.1.5.5.7.3.3", false)]
        public void ValidateCertificates_ChecksValidityAndCodeSigningUse(int daysFromNow, string eku, bool valid)
        {
            var cert = MakeCertificate("Signer", Now.AddDays(-1), Now.AddYears(1), eku);
            var chain = new X509Certificate2Collection(cert);

            var error = Record.Exception(() => SecurityManager.ValidateCertificates(X509UseCase.DigitalSignature, chain, DateTime.Now.AddDays(daysFromNow)));

            Assert.Equal(valid, error is null);
            if (!valid)
                Assert.IsType<CryptographicException>(error);
        }

        [Fact]
        public void IsSelfSignedCertificate_TellsSelfSignedFromCaIssued()
        {
            // The CA's issuer equals its subject, and the test expects it in no root store, so it
            // counts as untrusted; the issued certificate has the CA as issuer and is not
            // self-signed.
            var ca = MakeCertificate("Test CA", Now.AddDays(-1), Now.AddYears(2), isCa: true);
            var issued = MakeCertificate("Signer", Now.AddDays(-1), Now.AddYears(1), issuer: ca);

            Assert.True(SecurityManager.IsSelfSignedCertificate(ca, out bool trusted));
            Assert.False(trusted);
            Assert.True(SecurityManager.IsUntrustedSelfSignedCertificate(ca));
            Assert.False(SecurityManager.IsSelfSignedCertificate(issued, out _));
            Assert.False(SecurityManager.IsUntrustedSelfSignedCertificate(issued));
        }
    }
}
