using System.Collections.Concurrent;
using System.IO;

namespace ELREVIA.Installer.Services.Filesystem
{
    /// <summary>
    /// Provides the ability to lock files from being written.
    /// </summary>
    public sealed class LockFileService : ILockFileService, System.IDisposable
    {
        private readonly ConcurrentDictionary<string, Stream> _lockedFiles = new ConcurrentDictionary<string, Stream>();

        private readonly object _sync = new object();

        public void Lock(string path)
        {
            //Lowercase the path to be sure that it is not using different casing (although windows should be case insensitive)
            var key = path.ToLower();
            if (!File.Exists(path))
            {
                throw new System.ArgumentException("File not found: " + path);
            }

            // Checking and opening under one lock keeps two callers from both opening the file,
            // which would drop one stream without closing it.
            lock (_sync)
            {
                if (_lockedFiles.ContainsKey(key))
                {
                    //Is already locked - no need to lock again
                    return;
                }
                // While this handle stays open, FileShare.Read lets others read but not write or
                // delete the file.
                _lockedFiles[key] = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
        }

        public void Unlock(string path)
        {
            //Lowercase the path to be sure that it is not using different casing (although windows should be case insensitive)
            path = path.ToLower();
            lock (_sync)
            {
                if (_lockedFiles.TryRemove(path, out Stream stream))
                {
                    //Close the handle to the file if it is locked
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Closes every held handle but leaves the entries in the dictionary.
        /// </summary>
        public void Dispose()
        {
            foreach (var kvp in _lockedFiles)
            {
                kvp.Value.Dispose();
            }
        }
    }
}
