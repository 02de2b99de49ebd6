/*
 * Keeps an XML-serializable record of a package signature the user accepted. The record is built
 * from a CertificateInformation by copying its id, version, raw certificate bytes, TSA certificate
 * and timestamp, and each flag of its verification state. Version is stored through the string
 * _Version, because XmlSerializer writes that string element and ignores the Version property.
 * IsVerified is not serialized either, so an instance loaded from XML has it null until code sets
 * it again.
 */
using System.Xml.Serialization;
using Deployment.Repository;
using Deployment.Repository.Package;
using Org.BouncyCastle.Tsp;

namespace ELREVIA.Installer.Models
{

    [Serializable()]
    public sealed class AcceptedPackageSignature
    {
        public Guid Id { get; set; }

        [XmlIgnore]
        public Version Version
        {
            get
            {
                // A missing element leaves _Version null, and the getter then returns null instead
                // of parsing.
                if (_Version == null)
                    return null;

                return Version.Parse(_Version);
            }
            set
            {
                // Stored as text and parsed back by the getter, so new Version(1, 2, 3) becomes
                // "1.2.3" and returns as 1.2.3.
                _Version = value.ToString();
            }
        }

        [XmlElement("Version")]
        public string _Version { get; set; }

        public bool Expired { get; set; }

        public bool SelfSigned { get; set; }

        public bool Untrusted { get; set; }

        /// <summary>
        /// Base64 certificate.
        /// </summary>
        public byte[] Certificate { get; set; }

        public DateTime TSATimestamp { get; set; }

        /// <summary>
        /// Base64 TSA certificate.
        /// </summary>
        public byte[] TSACertificate { get; set; }

        [XmlIgnore]
        public bool? IsVerified { get; set; }

        public AcceptedPackageSignature()
        {

        }

        public AcceptedPackageSignature(CertificateInformation certificateInformation)
        {
            SignatureVerificationStates verificationState = certificateInformation.VerificationState;
            Id = certificateInformation.Id;
            Version = certificateInformation.Version;
            // Each flag is tested on its own, so a state holding both Verified and Expired sets
            // IsVerified and Expired together.
            IsVerified = verificationState.HasFlag(SignatureVerificationStates.Verified);
            Expired = verificationState.HasFlag(SignatureVerificationStates.Expired);
            SelfSigned = verificationState.HasFlag(SignatureVerificationStates.SelfSigned);
            Untrusted = verificationState.HasFlag(SignatureVerificationStates.IssuerUntrusted);
            Certificate = certificateInformation.CertificateBase64;
            TSACertificate = certificateInformation.TSACertificateBase64;
            TSATimestamp = certificateInformation.TSATimestamp;


        }
    }
}
