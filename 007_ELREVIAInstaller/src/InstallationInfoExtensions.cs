/*
 * Derives paths for an installation from its IInstallationInfo properties, lists its profile files
 * and names, and locates its plug-in cache file. Most path helpers return null for a null info,
 * but ProfilesDirectory, ProfilesDirectoryEssentials, GetProfileFiles, GetProfiles and
 * CalculatePlugInCacheFile dereference it and throw. Plain helpers start from
 * AdditionalRootDirectory and Essentials helpers from RootDirectory. GetProfiles builds on
 * GetProfileFiles, and CalculatePlugInCacheFile relies on LegacyHashes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ELREVIA.Installer
{
    public static class InstallationInfoExtensions
    {
        private const string AdditionalFoldersRoot = "AdditionalFolders";


        /// <summary>
        /// Identifies an installation by product and name, for example "ELREVIA-Main" when the
        /// product id formats as "ELREVIA" and the name is "Main".
        /// </summary>
        public static string? Key(this IInstallationInfo info) => info is null ? null : $"{info.ProductId}-{info.Name}";

        /// <summary>
        /// Example: RootDirectory C:\Apps\Main, RelativeCommonPath Common and ExecutableFileName
        /// ELREVIA.exe give C:\Apps\Main\Common\ELREVIA.exe.
        /// </summary>
        public static string? ExecutablePath(this IInstallationInfo info) => info is null ? null : Path.Combine(info.RootDirectory, info.RelativeCommonPath, info.ExecutableFileName);

        /// <summary>
        /// The database file shares its folder's name, so this equals PackageDBDirectory() combined
        /// once more with "PackageDB".
        /// </summary>
        public static string? GetPackageDBPath(this IInstallationInfo info) => info is null ? null : Path.Combine(info.AdditionalRootDirectory, "PackageDB", "PackageDB");

        public static string? PackageManagerPath(this IInstallationInfo info) => info is null ? null : Path.Combine(info.RootDirectory, info.RelativeCommonPath, "PackageManager.exe");

        public static string? PackageManagerCliPath(this IInstallationInfo info) => info is null ? null : Path.Combine(info.RootDirectory, info.RelativeCommonPath, "PackageManagerCLI.exe");

        public static string? IPMCLIPath(this IInstallationInfo info) => info is null ? null : Path.Combine(info.RootDirectory, info.RelativeCommonPath, "IPMCLI.exe");

        /// <summary>
        /// Built from RootDirectory, not AdditionalRootDirectory, and from the private constant
        /// rather than an IInstallationInfo property.
        /// </summary>
        public static string? AdditionalFoldersPath(this IInstallationInfo info) => info is null ? null : Path.Combine(info.RootDirectory, AdditionalFoldersRoot);

        public static string? PlugInsDirectory(this IInstallationInfo info) => info is null ? null : Path.Combine(info.AdditionalRootDirectory, info.RelativePluginsPath);
        public static string? PackageDBDirectory(this IInstallationInfo info) => info is null ? null : Path.Combine(info.AdditionalRootDirectory, "PackageDB");
        /// <summary>
        /// PackageDBDirectory cannot return null once info is non-null, hence the null-forgiving
        /// operator.
        /// </summary>
        public static string? PackageFileStorageDirectory(this IInstallationInfo info) => info is null ? null : Path.Combine(info.PackageDBDirectory()!, "FileStorage");

        public static string? PlugInsDirectoryEssentials(this IInstallationInfo info) => info is null ? null : Path.Combine(info.RootDirectory, info.RelativePluginsPath);

        public static string ProfilesDirectory(this IInstallationInfo info) => Path.Combine(info.AdditionalRootDirectory, info.RelativeProfilesPath);

        public static string ProfilesDirectoryEssentials(this IInstallationInfo info) => Path.Combine(info.RootDirectory, info.RelativeProfilesPath);

        public static IEnumerable<string> GetAdditionalFolders(this IInstallationInfo info)
        {
            // Returns bare folder names via Path.GetFileName, not full paths; a null info or a
            // missing folder gives an empty sequence.
            if (info is not null && Directory.Exists(info.AdditionalFoldersPath()))
                return Directory.EnumerateDirectories(info.AdditionalFoldersPath()!).Select(Path.GetFileName)!;
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// The roots are compared with ordinal, case-sensitive string inequality, so paths
        /// differing only in letter case count as different roots.
        /// </summary>
        public static bool IsAdditionalFolder(this IInstallationInfo info) =>
            info is not null &&
            info.ProductId.IsModular &&
            !string.IsNullOrWhiteSpace(info.Name) &&
            info.RootDirectory != info.AdditionalRootDirectory;

        /// <summary>
        /// For an additional folder, the additional-root profiles directory is listed first, so
        /// when both directories hold Main.profile (keys are compared upper-cased), only the first
        /// path is kept. Missing directories are skipped and the extension filter is
        /// case-sensitive. The set fills during lazy enumeration, so a second enumeration of the
        /// same result yields nothing.
        /// </summary>
        public static IEnumerable<string> GetProfileFiles(this IInstallationInfo info)
        {
            var seenFileNames = new HashSet<string>();
            return ((info.IsAdditionalFolder() ? new[] { info.ProfilesDirectory(), info.ProfilesDirectoryEssentials() } : new[] { info.ProfilesDirectory() })
                    .Where((profilesDir) => Directory.Exists(profilesDir))
                    .SelectMany((profilesDir) => Directory.EnumerateFiles(profilesDir), (profilesDir, path) => new { profilesDir, path })
                    .Where((x) => x.path.EndsWith(".profile")||x.path.EndsWith(".profile.xml"))
                    .Select((x) => new { file = x, fileNameKey = Path.GetFileName(x.path).ToUpperInvariant() })
                    .Where((x) => seenFileNames.Add(x.fileNameKey))
                    .Select((x) => x.file.path));
        }

        /// <summary>
        /// GetFileNameWithoutExtension strips one extension, so .profile.xml needs a second pass:
        /// Main.profile.xml becomes Main.profile, then Main, matching Main.profile. Names are
        /// deduplicated case-sensitively and yielded lazily.
        /// </summary>
        public static IEnumerable<string> GetProfiles(this IInstallationInfo info)
        {
            var profileNames = new HashSet<string>();
            foreach (var f in info.GetProfileFiles().Select(Path.GetFileName))
            {
                var xml = f.EndsWith(".profile.xml", StringComparison.OrdinalIgnoreCase);
                var name = Path.GetFileNameWithoutExtension(f);
                if (xml) 
                    name = Path.GetFileNameWithoutExtension(name);
                if (!profileNames.Contains(name))
                {
                    profileNames.Add(name);
                    yield return name;
                }
            }
        }

        /// <summary>
        /// Example: rootDirectory C:\Apps\Main gives key c:\apps (lower-cased, with forward slashes
        /// turned into backslashes) and name Main, so Main-{hash}.cache with the hash in unpadded
        /// upper-case hex. Only a Bit of exactly 64 selects the 64-bit hash. The fallback path is
        /// returned without an existence check.
        /// </summary>
        public static string CalculatePlugInCacheFile(this IInstallationInfo info, string rootDirectory)
        {
            bool isProductBit64 = info.ProductId.Bit == 64;
            string pluginsDirectory = Path.Combine(rootDirectory, info.RelativePluginsPath);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Path.GetDirectoryName returns null for a drive root such as C:\, which becomes
            // "(root)".
            string directoryKey = Path.GetDirectoryName(rootDirectory) ?? "(root)";
            string nameKey = Path.GetFileName(rootDirectory) ?? "(root)";
            directoryKey = directoryKey.ToLowerInvariant().Replace('/', '\\');

            string fileName = nameKey;
            int plugInCacheHash;

            if (isProductBit64)
                plugInCacheHash = LegacyHashes.GetHashCode64(directoryKey);
            else
                plugInCacheHash = LegacyHashes.GetHashCode32(directoryKey);

            fileName += string.Format("-{0}.cache", plugInCacheHash.ToString("X", CultureInfo.InvariantCulture));

            string filePath = Path.Combine(pluginsDirectory, fileName);
            if (File.Exists(filePath))
                return filePath;
            else
                return Path.Combine(Path.Combine(appData, "AP"), "PlugInCaches", fileName);
        }
    }

    /// <summary>
    /// Both hashes append a two-byte zero terminator to the UTF-16 bytes, run two interleaved
    /// accumulators, and return result1 + result2 * 0x5D588B65, wrapping on overflow in the default
    /// unchecked context.
    /// </summary>
    internal static class LegacyHashes
    {

        internal static int GetHashCode32(string source)
        {
            /* Implementation of hash code algorithm based on that of .NET Framework String.GetHashCode
             */
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // encode as UTF16 with nullterminator
            byte[] data = System.Text.Encoding.Unicode.GetBytes(source).Concat(new byte[2]).ToArray();

            int result1 = 0x15051505, result2 = result1, offset = 0;

            // Each pass consumes up to four characters, two into result1 and two into result2;
            // when two or fewer remain, only result1 takes them. For "ab", one Int32 holding both
            // characters updates result1, and result2 keeps its seed.
            for (int len = source.Length; len > 0; len -= 4)
            {
                int value = BitConverter.ToInt32(data, offset);
                result1 = (((result1 << 5) + result1 + (result1 >> 27)) ^ value);
                if (len <= 2) break;
                value = BitConverter.ToInt32(data, offset + 4);
                result2 = (((result2 << 5) + result2 + (result2 >> 27)) ^ value);
                offset += 8;
            }

            return result1 + result2 * 0x5D588B65;
        }

        internal static int GetHashCode64(string source)
        {
            /* Implementation of hash code algorithm based on that of .NET Framework String.GetHashCode
             */

            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // encode as UTF16 with nullterminator
            byte[] data = System.Text.Encoding.Unicode.GetBytes(source).Concat(new byte[2]).ToArray();

            int result1 = 0x1505, result2 = result1;
            ushort value;

            int offset = 0;
            // Reads one UTF-16 code unit at a time, alternating accumulators, and stops at the
            // first zero unit: the terminator or an embedded '\0'. For "ab": 0x1505 * 33 =
            // 0x2B5A5, so result1 = 0x2B5A5 ^ 0x61 = 0x2B5C4 and result2 = 0x2B5A5 ^ 0x62 =
            // 0x2B5C7.
            while ((value = BitConverter.ToUInt16(data, offset)) != 0)
            {
                result1 = ((result1 << 5) + result1) ^ value;
                value = BitConverter.ToUInt16(data, offset + 2);
                if (value == 0)
                    break;
                result2 = ((result2 << 5) + result2) ^ value;
                offset += 4;
            }

            return result1 + result2 * 0x5D588B65;
        }
    }
}
