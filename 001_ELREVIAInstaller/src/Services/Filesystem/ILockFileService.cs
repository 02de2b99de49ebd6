namespace ELREVIA.Installer.Services.Filesystem
{
    /// <summary>
    /// Adapter for the internal lock file service
    /// </summary>
    public interface ILockFileService
    {
        /// <summary>
        /// Acquire a lock for the given file
        /// </summary>
        void Lock(string path);

        /// <summary>
        /// Release a lock for the given file
        /// </summary>
        void Unlock(string path);
    }
}
