/*
 * Holds the outcome of verifying a package signature: its state, any exception raised, the signer
 * certificates, a UTC timestamp and the timestamp authority's certificate.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Deployment.Repository.Package;

namespace ELREVIA.Installer.Models
{
    public sealed class PackageSignature
    {
        public Guid PackageId { get; set; }

        public SignatureVerificationStates State { get; set; }

        public Exception Exception { get; set; }

        public X509Certificate2Collection Certificates { get; set; }

        public DateTime TimeStampUtc { get; set; }

        public X509Certificate2 TSACertificate { get; set; }
    }
}
