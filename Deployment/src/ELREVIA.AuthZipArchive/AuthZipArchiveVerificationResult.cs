using System;

namespace ELREVIA.AuthZipArchive
{
    /// <summary>Findings of verifying a signed archive; several may be set at once.</summary>
    [Flags]
    public enum AuthZipArchiveVerificationResult
    {
        None = 0,
        /// <summary>The signature block is signed correctly and every entry matches its digest.</summary>
        SignatureBlockDataComplete = 1,
        /// <summary>As complete, plus a valid RFC 3161 timestamp of the signature.</summary>
        SignatureBlockDataCompleteTimestamped = 2,
        /// <summary>The signature block cannot be read, carries no signer certificate or its signature is wrong.</summary>
        SignatureBlockDataInvalid = 4,
        /// <summary>An entry was added, removed or changed after signing.</summary>
        SignatureBlockDataDigestMismatch = 8,
        /// <summary>The signer certificate is outside its validity period now.</summary>
        SignatureBlockDataCertExpired = 16,
        /// <summary>The timestamp token does not belong to the signature or its signature is wrong.</summary>
        SignatureBlockDataTimestampInvalid = 32,
    }
}
