namespace ELREVIA.AuthZipArchive
{
    /// <summary>Result of verifying the signature block of an <see cref="AuthZipArchive"/>.</summary>
    public sealed class AuthZipArchiveVerificationState
    {
        public AuthZipArchiveVerificationState(AuthZipArchiveVerificationResult state)
        {
            State = state;
        }

        public AuthZipArchiveVerificationResult State { get; }
    }
}
