/*
 * Extension helpers for signing certificates. One expands a certificate into the chain the
 * platform builds for it. The other opens a package file as an authenticated zip archive and
 * records on an AcceptedPackageSignature whether the package is signed and verified with exactly
 * the accepted certificate.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ELREVIA.AuthZipArchive;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer
{
    public static class CertificateUtils
    {
        public static X509Certificate2Collection GetCertificateChain(this X509Certificate2 certificate)
        {
            var chain = new X509Certificate2Collection();

            // A null certificate gives an empty collection. The result of Build is not checked, so
            // the collection holds whatever elements the built chain contains.
            if (certificate != null)
            {
                var ch = new X509Chain();
                ch.Build(certificate);
                foreach (var c in ch.ChainElements)
                {
                    chain.Add(c.Certificate);
                }
            }

            return chain;
        }

        /// <summary>
        /// Prüft die Signatur des Pakets gegen die akzeptierte Signatur und setzt IsVerified.
        /// </summary>
        /// <param name="acceptedSignature">Signatur</param>
        /// <param name="packagePath">Pfad zum Paket</param>
        /// <seealso cref="AcceptedPackageSignature"/>
        public static void TryVerifyPackageFile(this AcceptedPackageSignature acceptedSignature, string packagePath)
        {
            // When there is no accepted certificate or the file does not exist, IsVerified is left
            // as it was.
            if (acceptedSignature?.Certificate != null && System.IO.File.Exists(packagePath))
            {
                // Any exception while the archive is opened or read is swallowed, and IsVerified
                // then keeps its earlier value.
                try
                {
                    using (var fs = new System.IO.FileStream(packagePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        var authZip = new AuthZipArchive.AuthZipArchive(fs, ZipArchiveMode.Read);
                        // The signer certificate's raw bytes must equal the accepted bytes. A
                        // missing signer certificate makes the comparison null rather than true,
                        // so IsVerified becomes false.
                        acceptedSignature.IsVerified = authZip.SupportsVerification && authZip.IsVerified &&
                                                       authZip.Certificate?.RawData?.SequenceEqual(acceptedSignature.Certificate) == true;
                    }
                }
                catch
                {
                }
            }
        }
    }
}
