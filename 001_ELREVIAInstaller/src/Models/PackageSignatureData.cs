/*
 * An XML-serializable record of a package signature, holding the id, version, certificate bytes,
 * timestamp-authority certificate bytes and timestamp. The version is written as text through
 * _Version and exposed as System.Version.
 */
using System;
using System.Xml.Serialization;
using Org.BouncyCastle.Tsp;

namespace ELREVIA.Installer.Models
{
    [Serializable]
    [XmlRoot(nameof(PackageSignatureData))]
    public sealed class PackageSignatureData
    {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create instances while reading.
        /// </summary>
        public PackageSignatureData()
        {
        }

        public PackageSignatureData(Guid id, Version version, byte[] certificate, byte[] tsaCertificate, byte[] tsaTimestamp)
        {
            Id = id;
            Version = version;
            Certificate = certificate;
            TSACertificate = tsaCertificate;
            // The raw bytes are parsed as a time-stamp response, and the token's generation time
            // is converted to local time. Null or empty input, or any parse failure, leaves
            // TSATimestamp at its default DateTime.MinValue.
            if (null != tsaTimestamp && tsaTimestamp.Length > 0)
            {
                try
                {
                    var timestamp = new TimeStampResponse(tsaTimestamp);
                    TSATimestamp = timestamp.TimeStampToken.TimeStampInfo.GenTime.ToLocalTime();
                }
                catch
                {
                }
            }
        }

        public PackageSignatureData(Guid id, Version version, byte[] certificate, byte[] tsaCertificate, DateTime tsaTimestamp)
        {
            Id = id;
            Version = version;
            Certificate = certificate;
            TSACertificate = tsaCertificate;
            TSATimestamp = tsaTimestamp;
        }

        [XmlElement(nameof(Id))]
        public Guid Id { get; set; }

        [XmlIgnore]
        public System.Version Version
        {
            // A null string yields null. A malformed string makes Version.Parse throw each time
            // the property is read.
            get => _Version == null ? null : System.Version.Parse(_Version);
            set => _Version = value?.ToString();
        }

        /// <summary>
        /// This property holds the serialized form; the Version property above only converts to and
        /// from it.
        /// </summary>
        [XmlElement(nameof(Version))]
        public string _Version { get; set; }

        [XmlElement(nameof(Certificate))]
        public byte[] Certificate { get; set; }

        [XmlElement(nameof(TSATimestamp))]
        public DateTime TSATimestamp { get; set; }

        [XmlElement(nameof(TSACertificate))]
        public byte[] TSACertificate { get; set; }
    }
}
