using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Threading.Tasks;

namespace ELREVIA.Installer
{
    /// <summary>
    /// Static helpers for per-run temp and WebView2 user data folders, path comparison, directory
    /// clearing and copying. The folder properties are fixed once by the static constructor and can
    /// be changed by SwitchUsedDirectories.
    /// </summary>
    public static class IOUtils
    {
        private const int MaxTempFolderAgeInDays = 1;

        private static readonly IFileSystem DefaultFileSystem = new FileSystem();

        private static string _tempDirectoryRoot;
        private static string _tempDirectory;

        private static string _webView2UserDataFolderRoot;
        private static string _webView2UserDataFolder;

        public static string TempDirectory => _tempDirectory;

        internal static string TempDirectoryRoot => _tempDirectoryRoot;

        public static string WebView2UserDataFolder => _webView2UserDataFolder;

        internal static string WebView2UserDataFolderRoot => _webView2UserDataFolderRoot;

        /// <summary>
        /// Runs with a null identifier, so before any switch the folders sit under the plain
        /// "ValreFen" base name.
        /// </summary>
        static IOUtils()
        {
            SwitchUsedDirectories(null);
        }

        /// <summary>
        /// This method compares two paths to check if they are equal.
        /// Two paths can be equal even if the strings are different (due to case, abbreviations, etc).
        /// </summary>
        /// <param name="pathA"></param>
        /// <param name="pathB"></param>
        /// <returns>Returns a positive value if pathA is "greater" than pathB.</returns>
        public static int PathCompare(string pathA, string pathB)
        {
            // Null, empty or whitespace paths count as equal to each other and as smaller than any
            // real path.
            if (string.IsNullOrWhiteSpace(pathA) && string.IsNullOrWhiteSpace(pathB))
            {
                return 0;
            }
            if (string.IsNullOrWhiteSpace(pathA))
            {
                return -1;
            }
            if (string.IsNullOrWhiteSpace(pathB))
            {
                return 1;
            }
            // Both sides are made full and lose trailing separators first, so "C:\Temp\" and
            // "c:\temp" compare as 0.
            return string.Compare(GetFullPath(pathA), GetFullPath(pathB), StringComparison.InvariantCultureIgnoreCase);
        }

        public static string GetFullPath(this string path, IFileSystem fs = null)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            fs ??= DefaultFileSystem;
            // Trailing separators are trimmed so that callers can append exactly one separator, as
            // DirectoryContains does.
            return fs.Path.GetFullPath(path).TrimEnd(fs.Path.DirectorySeparatorChar, fs.Path.AltDirectorySeparatorChar);
        }

        public static bool DirectoryContains(this string directoryPath, string path)
        {
            if (string.IsNullOrWhiteSpace(directoryPath) || string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // The added separator keeps "C:\Data2\x" from matching the directory "C:\Data". The
            // directory itself is not reported as containing itself.
            directoryPath = GetFullPath(directoryPath) + Path.DirectorySeparatorChar;
            path = GetFullPath(path);

            return path.StartsWith(directoryPath, StringComparison.InvariantCultureIgnoreCase);
        }

        public static bool IsValidFilePath(string path, bool mustBeRooted)
        {
            // These cheap character checks run before FileInfo is constructed, and any exception
            // from the constructor is also treated as an invalid path.
            if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || Path.GetFileName(path).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                return false;
            }

            try
            {
                _ = new FileInfo(path);
                return !mustBeRooted || Path.IsPathRooted(path);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Each invalid file name character becomes '-'; for example "a/b" becomes "a-b". Null is
        /// returned unchanged.
        /// </summary>
        public static string MakeValidFileName(string fileName)
        {
            if (fileName != null)
            {
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    fileName = fileName.Replace(c, '-');
                }
            }
            return fileName;
        }

        public static Task<bool> ClearDirectoryAsync(string targetDir, IFileSystem fs = null)
        {
            return Task.Run<bool>(() => ClearDirectory(targetDir, (fs ?? DefaultFileSystem)));
        }

        public static Task MoveDirectoryAsync(string sourceDir, string targetDir)
        {
            return Task.Run(delegate ()
            {
                Directory.Move(sourceDir, targetDir);
            });
        }

        public static Task CopyDirectoryAsync(string sourceDir, string targetDir, IFileSystem fs)
        {
            return Task.Run(delegate ()
            {
                CopyDirectory(sourceDir, targetDir, (fs ?? DefaultFileSystem));
            });
        }

        public static Version GetPEVersion(string path)
        {
            using (FileStream fileStream = File.OpenRead(path))
            {
                using (PEReader peReader = new PEReader(fileStream))
                {
                    MetadataReader metadataReader = peReader.GetMetadataReader();
                    AssemblyDefinition assemblyDefinition = metadataReader.GetAssemblyDefinition();
                    return assemblyDefinition.Version;
                }
            }
        }

        /// <summary>
        /// Picks new folder names for this run. A date stamp such as "2024-01-31 13-05-09" becomes
        /// a subfolder under each root, and the identifier is appended to the base name as
        /// "ValreFen-&lt;id&gt;".
        /// </summary>
        public static void SwitchUsedDirectories(string identifier)
        {
            string baseDirName = "ValreFen";

            // The identifier is sanitised first, so it can be used as a single path segment; an
            // identifier that ends up blank leaves the base name unchanged.
            identifier = MakeValidFileName(identifier)?.Trim();
            if (!string.IsNullOrWhiteSpace(identifier))
            {
                baseDirName += "-" + identifier;
            }

            string date = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");

            _tempDirectoryRoot = Path.Combine(Path.GetTempPath(), baseDirName);
            _tempDirectory = Path.Combine(TempDirectoryRoot, date);

            // Make sure folder does not already exist
            if (Directory.Exists(_tempDirectory))
            {
                // Two runs started in the same second would share a folder, so a random suffix
                // keeps them apart.
                _tempDirectory += "-" + Path.GetRandomFileName();
            }

            _webView2UserDataFolderRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AP", "WebView2", baseDirName);
            _webView2UserDataFolder = Path.Combine(WebView2UserDataFolderRoot, date);

            // Make sure folder does not already exist
            if (Directory.Exists(_webView2UserDataFolder))
            {
                _webView2UserDataFolder += "-" + Path.GetRandomFileName();
            }
        }

        /// <summary>
        /// Finds and deletes unused temp directories.
        /// </summary>
        public static void ClearUsedDirectories(IFileSystem fs = null)
        {
            // The current run's folders are removed first, and then outdated siblings are cleaned
            // up under each root.
            fs ??= DefaultFileSystem;
            ClearTempDirectory(fs);
            ClearWebView2UserDataDirectory(fs);
        }

        /// <summary>
        /// Returns the cache directory that should be used. With a custom identifier, this also
        /// switches the temp and WebView2 folders as a side effect.
        /// </summary>
        public static string GetContentRootDirectory(string customIdentifier, bool isMainApp)
        {
            string contentRootDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AP", "ValreFen");
            string defaultCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "AP", "ValreFen");

            if (!string.IsNullOrWhiteSpace(customIdentifier))
            {
                contentRootDir += "-" + customIdentifier;
                defaultCacheDir += "-" + customIdentifier;
                SwitchUsedDirectories(customIdentifier);
            }
            if (isMainApp)
            {
                // Set and save cache dir (if no other already has done so) to avoid clearing the content root during cleanup.
                Directory.CreateDirectory(defaultCacheDir);
                // The result can fall back to the old common-data root when the copy fails, which
                // is why the return value is reassigned here.
                defaultCacheDir = MoveContentRoot(contentRootDir, defaultCacheDir);
            }

            // MoveContentRoot may return contentRootDir if moving was not possible,
            // so it cannot be directly returned in this method.
            return defaultCacheDir;
        }

        /// <summary>
        /// Checks given file paths if dir2 is subfolder of dir1.
        /// </summary>
        /// <param name="dir1"></param>
        /// <param name="dir2"></param>
        /// <returns></returns>
        public static bool IsSubDirOrFile(string dir1, string dir2)
        {
            // Loop checking of current path is subfolder of dir parent folder
            for (string currentPath = dir2; Directory.GetParent(currentPath) != null; currentPath = Directory.GetParent(currentPath).FullName)
            {
                if (string.Equals(Path.GetFullPath(currentPath).Trim('\\'), Path.GetFullPath(dir1).Trim('\\'), StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies all files from old cache root to default cache root.
        /// </summary>
        /// <param name="oldContentRoot"></param>
        /// <param name="newContentRoot"></param>
        /// <returns>Name of cache folder that should be used.</returns>
        private static string MoveContentRoot(string oldContentRoot, string newContentRoot)
        {
            if (Directory.Exists(oldContentRoot))
            {
                // Move all files from old cache root folder to default cache root folder
                List<string> copiedFiles = new List<string>();
                try
                {
                    foreach (string pathToFile in Directory.EnumerateFiles(oldContentRoot, "*", SearchOption.AllDirectories))
                    {
                        string newPathToFile = Path.Combine(newContentRoot, Path.GetRelativePath(oldContentRoot, pathToFile));

                        // Only move file if target file does not exist
                        if (!File.Exists(newPathToFile))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(newPathToFile));
                            copiedFiles.Add(newPathToFile);
                            File.Copy(pathToFile, newPathToFile);
                        }
                    }
                }
                catch
                {
                    // Abort and use old cache root folder
                    foreach (string copiedFile in copiedFiles)
                    {
                        try
                        {
                            File.Delete(copiedFile);
                        }
                        catch { }
                    }
                    return oldContentRoot;
                }
                try
                {
                    Directory.Delete(oldContentRoot, true);
                }
                catch { }
            }
            return newContentRoot;
        }

        private static void ClearTempDirectory(IFileSystem fs)
        {
            try
            {
                string tempPath = fs.Path.GetTempPath();
                // Only deletes below the system temp path, so that a changed TempDirectory cannot
                // point the recursive delete elsewhere. The prefix check is case-sensitive.
                if (TempDirectory != null && TempDirectory.StartsWith(tempPath) && fs.Directory.Exists(TempDirectory))
                {
                    // Directory.Delete is only called after every file could be removed; locked
                    // files leave the folder in place.
                    if (ClearDirectory(TempDirectory, fs))
                    {
                        fs.Directory.Delete(TempDirectory, true);
                    }
                }
                if (TempDirectoryRoot != null && TempDirectoryRoot.StartsWith(tempPath) && fs.Directory.Exists(TempDirectoryRoot))
                {
                    ClearOldDirectories(fs, TempDirectoryRoot);
                }
            }
            catch (Exception)
            {
                // Cleanup is best effort, so any exception simply ends it.
                return;
            }
        }

        /// <summary>
        /// Deletes current and outdated WebView2 user data directories.
        /// </summary>
        private static void ClearWebView2UserDataDirectory(IFileSystem fs)
        {
            try
            {
                if (WebView2UserDataFolder != null && fs.Directory.Exists(WebView2UserDataFolder))
                {
                    if (ClearDirectory(WebView2UserDataFolder, fs))
                    {
                        fs.Directory.Delete(WebView2UserDataFolder, true);
                    }
                }
                if (WebView2UserDataFolderRoot != null && fs.Directory.Exists(WebView2UserDataFolderRoot))
                {
                    ClearOldDirectories(fs, WebView2UserDataFolderRoot);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes outdated subdirectories of <paramref name="rootDirectory"/>.
        /// </summary>
        /// <param name="fs"></param>
        /// <param name="rootDirectory"></param>
        private static void ClearOldDirectories(IFileSystem fs, string rootDirectory)
        {
            // Delete old subdirectories
            string[] subDirectories = fs.Directory.GetDirectories(rootDirectory);
            foreach (var directoryName in subDirectories)
            {
                var lastWriteTime = fs.Directory.GetLastWriteTime(directoryName);
                // A subfolder is old once its last write time is more than MaxTempFolderAgeInDays
                // days back, so folders from the current day survive.
                if (lastWriteTime.AddDays(MaxTempFolderAgeInDays) < DateTime.Now
                    && ClearDirectory(directoryName, fs))
                {
                    fs.Directory.Delete(directoryName, true);
                }
            }
        }

        /// <summary>
        /// Deletes all subdirectories and files in <paramref name="targetDir"/> (except locked files).
        /// </summary>
        /// <param name="targetDir"></param>
        /// <returns><see langword="true"/> if all files and directories could be deleted, <see langword="false"/> if not all files could be deleted.</returns>
        /// <remarks>This method calls itself recursively.</remarks>
        private static bool ClearDirectory(string targetDir, IFileSystem fs)
        {
            if (fs.Directory.Exists(targetDir) == false)
            {
                // A missing directory returns false, which keeps callers from deleting it.
                return false;
            }

            // Delete all sub directories
            var subDirs = fs.Directory
                .GetDirectories(targetDir)
                .Where((string directory) => ClearDirectory(directory, fs));

            foreach (string dir in subDirs)
            {
                fs.Directory.Delete(dir, true);
            }

            bool allFilesCouldBeDeleted = true;

            // Delete all files
            string[] files = fs.Directory.GetFiles(targetDir);
            foreach (string file in files)
            {
                try
                {
                    // Read-only files would otherwise fail to delete.
                    fs.File.SetAttributes(file, FileAttributes.Normal);
                    fs.File.Delete(file);
                }
                catch (Exception)
                {
                    allFilesCouldBeDeleted = false;
                }
            }

            return allFilesCouldBeDeleted;
        }

        /// <summary>
        /// Recursively copies all files from <paramref name="sourceDir"/> to <paramref name="targetDir"/>. If <paramref name="targetDir"/> does not exist, it will be created.<br/>
        /// If <paramref name="sourceDir"/> is a file path, only the file is copied. Target path should be a file path in this case.
        /// </summary>
        /// <param name="sourceDir"></param>
        /// <param name="targetDir"></param>
        /// <param name="fs"></param>
        private static void CopyDirectory(string sourceDir, string targetDir, IFileSystem fs)
        {
            // Here File and Directory go directly to the real filesystem while only
            // CreateDirectory uses fs, so fs affects only directory creation.
            if (Directory.Exists(sourceDir) == false && File.Exists(sourceDir))
            {
                File.Copy(sourceDir, targetDir, false);
                return;
            }

            if (Directory.Exists(targetDir) == false)
            {
                fs.Directory.CreateDirectory(targetDir);
            }

            // Copy all files
            string[] filePaths = Directory.GetFiles(sourceDir);
            foreach (string sourceFilePath in filePaths)
            {
                string targetFilePath = Path.Combine(targetDir, Path.GetFileName(sourceFilePath));
                // Existing target files cause an IOException, because overwrite is false.
                File.Copy(sourceFilePath, targetFilePath, false);
            }

            // Copy all subdirectories and files
            string[] subDirectoryPaths = Directory.GetDirectories(sourceDir);
            foreach (string sourceSubDirectoryPath in subDirectoryPaths)
            {
                string targetSubDirectoryPath = Path.Combine(targetDir, Path.GetFileName(sourceSubDirectoryPath));

                CopyDirectory(sourceSubDirectoryPath, targetSubDirectoryPath, fs);
            }
        }
    }
}
