namespace Deployment.Repository.Package;

/// <summary>
/// Result of checking a package signature. The short names are aliases of the long ones.
/// </summary>
[Flags]
public enum SignatureVerificationStates
{
    None = 0,
    Signed = 1,
    VerificationSucceeded = 2,
    CertificateExpired = 4,
    CertificateSelfSigned = 8,
    CertificateNotTrusted = 16,

    Verified = VerificationSucceeded,
    Expired = CertificateExpired,
    SelfSigned = CertificateSelfSigned,
    IssuerUntrusted = CertificateNotTrusted,
}
