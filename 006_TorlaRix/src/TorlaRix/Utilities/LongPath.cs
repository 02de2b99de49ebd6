/*
 * Wraps System.IO.Path calls and parses path strings by hand. SafeFindHandle closes its handle
 * through Kernel32.FindClose when released. The parsing methods treat '/' as '\\' and handle drive
 * prefixes such as "C:" and UNC roots themselves. GetFileNameWithoutExtension and GetExtension
 * build on GetFileName.
 */
using Microsoft.Win32.SafeHandles;

namespace TorlaRix.Utilities;

internal sealed class SafeFindHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    internal SafeFindHandle() : base(true)
    {
    }

    /// <summary>
    /// The handle is closed with FindClose, and its return value becomes the release result that
    /// SafeHandle reports.
    /// </summary>
    protected override bool ReleaseHandle() => Kernel32.FindClose(handle);
}

internal static class LongPath
{
    /// <summary>
    /// Wraps IO.Path.IsPathRooted
    /// </summary>
    internal static bool IsPathRooted(string stPath)
    {
        return Path.IsPathRooted(stPath);
    }

    /// <summary>
    /// Wraps IO.Path.GetTempFileName
    /// </summary>
    internal static string GetTempFileName()
    {
        return Path.GetTempFileName();
    }

    /// <summary>
    /// Wraps IO.Path.Combine
    /// </summary>
    /// <param name="stFirstPart">PartToCombine</param>
    /// <param name="stSecondPart">NewPartToAppend</param>
    internal static string Combine(string stFirstPart, string stSecondPart)
    {
        return Path.Combine(stFirstPart, stSecondPart);
    }

    internal static void CheckForInvalidPathChars(string stPath)
    {
        foreach (char c in stPath)
            if (c <= 31 || c == '"' || c == '<' || c == '>' || c == '|')
                Path.GetFileName(c.ToString());
    }

    internal static string GetFileName(string stPath)
    {
        // Null input and strings of at most two characters go straight to Path.GetFileName.
        if (stPath == null || stPath.Length <= 2) return Path.GetFileName(stPath);
        CheckForInvalidPathChars(stPath);

        var workPath = stPath.Replace('/', '\\');
        if (workPath.EndsWith(@"\"))
            return "";

        var startPos = workPath.LastIndexOf('\\');

        // With no backslash, a drive-relative name like "C:a.txt" sets startPos to 1 so the drive
        // prefix is dropped and "a.txt" is returned. With neither a backslash nor a drive,
        // startPos stays -1 and the whole string is returned.
        if (startPos < 0 && workPath.Length >= 2 && workPath[1] == ':')
            startPos = 1;

        return workPath.Substring(startPos + 1);
    }

    internal static string GetDirectoryName(string stPath)
    {
        if (LongPathUtils.StringIsNullOrWhiteSpace(stPath))
            return Path.GetDirectoryName(stPath);

        var workPath = stPath.Replace('/', '\\');
        if (workPath.StartsWith(":") || workPath.StartsWith(@"\:"))
            // We're trying to get the directory of something
            // that's not a path at all, suppress a crash.
            return Path.GetDirectoryName(workPath[..Math.Min(workPath.Length, 255)]);

        // A bare root such as "C:\\", "C:" or "\\" has no parent, so null is returned.
        if (workPath.Length == 3 && workPath[1] == ':' && workPath[2] == '\\' || workPath.Length == 2 && workPath[1] == ':' ||
            workPath.Length == 1 && workPath[0] == '\\') return null;

        CheckForInvalidPathChars(stPath);

        // For UNC paths, extra leading slashes are collapsed to two. Null is returned unless a
        // separator follows the share, so "\\\\srv\\share" gives null while "\\\\srv\\share\\a"
        // continues.
        if (workPath.StartsWith(@"\\"))
        {
            while (workPath.StartsWith(@"\\\"))
                workPath = workPath.Substring(1);
            if (workPath.Length == 2)
                return null;

            var ichFirstSlash = workPath.IndexOf('\\', 2);
            if (ichFirstSlash == -1 || ichFirstSlash == 2 || workPath.Length == ichFirstSlash - 1)
                return null;

            var ichSecondSlash = workPath.IndexOf('\\', ichFirstSlash + 1);
            if (ichSecondSlash == -1)
                return null;
        }

        // The cut point is adjusted to keep roots whole. "C:a" cuts at 2 and gives "C:". "C:\\a"
        // moves from 2 to 3 and gives "C:\\". "\\a" moves from 0 to 1 and gives "\\".
        var endPos = workPath.LastIndexOf('\\');
        if (endPos == -1 && workPath.Length >= 2 && workPath[1] == ':')
        {
            endPos = 2;
        }
        else if (endPos == 2 && workPath[1] == ':')
        {
            endPos = 3;
        }
        else if (endPos == 0)
        {
            endPos = 1;
        }

        // A path with no separator and no drive has an empty directory part.
        if (endPos <= -1) return "";

        return workPath.Substring(0, endPos);
    }

    internal static string GetFileNameWithoutExtension(string path)
    {
        path = GetFileName(path);
        if (path != null)
        {
            int iPeriod;

            // Only the last dot counts, so "a.b.c" gives "a.b".
            if ((iPeriod = path.LastIndexOf('.')) == -1)
                return path;

            return path[..iPeriod];
        }

        return null;
    }

    internal static string GetExtension(string path)
    {
        if (path == null)
            return null;

        path = GetFileName(path);
        if (path != null)
        {
            int iPeriod;

            if ((iPeriod = path.LastIndexOf('.')) == -1)
                return string.Empty;

            // The extension is returned with its leading dot, as Path.GetExtension does, for
            // example "a.txt" -> ".txt". A name with no dot gives "".
            return path[iPeriod..];
        }

        return string.Empty;
    }

    internal static string ChangeExtension(string path, string extension)
    {
        if (path != null)
        {
            CheckForInvalidPathChars(path);

            var s = path;

            // The scan runs backwards and stops at the first separator, so dots in directory names
            // are left alone. For example, "dir.x\\file" has no extension to strip.
            var i = path.Length;
            while (--i >= 0)
            {
                var ch = path[i];

                if (ch == '.')
                {
                    s = path[..i];
                    break;
                }

                if (ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar || ch == Path.VolumeSeparatorChar)
                    break;
            }

            // A null extension only strips the old one. Otherwise a dot is added if it is missing,
            // so ("a.txt", "md") gives "a.md". An empty path stays empty.
            if (extension != null && path.Length != 0)
            {
                if (extension.Length == 0 || extension[0] != '.') s += ".";

                s += extension;
            }

            return s;
        }

        return null;
    }
}
