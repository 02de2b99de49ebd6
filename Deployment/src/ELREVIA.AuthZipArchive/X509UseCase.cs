namespace ELREVIA.AuthZipArchive
{
    /// <summary>What a certificate is checked for by <see cref="SecurityManager.ValidateCertificates"/>.</summary>
    public enum X509UseCase
    {
        /// <summary>Signing packages: key usage digital signature, extended key usage code signing.</summary>
        DigitalSignature,
    }
}
