/*
 * Prepares arguments for and interprets results of the kernel32 long-path calls. NormalizeLongPath
 * builds the \\?\ or \\?\UNC\ form, ToWin32Flags turns a FileAccess into GENERIC_* access bits,
 * and CreateExceptionFromGetLastWin32Error maps the last Win32 error to the matching .NET
 * exception, so it must run right after the failed call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TorlaRix.Utilities;

/// <summary>
/// Helpers for the long-path file functions.
/// </summary>
internal static class LongPathUtils
{
    private const string LongPathPrefix = @"\\?\";
    private const string UncLongPathPrefix = @"\\?\UNC\";
    private const uint GenericRead = 0x80000000;
    private const uint GenericWrite = 0x40000000;

    /// <summary>
    /// Returns the full path with the \\?\ prefix (\\?\UNC\ for network paths).
    /// </summary>
    internal static string NormalizeLongPath(string path, string paramName)
    {
        if (path == null)
            throw new ArgumentNullException(paramName);
        if (StringIsNullOrWhiteSpace(path))
            throw new ArgumentException("The path is empty.", paramName);
        // An already prefixed path is returned unchanged, because Path.GetFullPath would not keep
        // it as given.
        if (path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
            return path;

        var fullPath = Path.GetFullPath(path);
        // A UNC path drops its leading two backslashes: \\server\share\a becomes
        // \\?\UNC\server\share\a, while C:\a becomes \\?\C:\a.
        return fullPath.StartsWith(@"\\", StringComparison.Ordinal)
            ? UncLongPathPrefix + fullPath.Substring(2)
            : LongPathPrefix + fullPath;
    }

    internal static Exception CreateExceptionFromGetLastWin32Error(string paramName)
    {
        // Reads the code saved by SetLastError = true, so no other interop call may run between
        // the failed call and this one.
        var error = Marshal.GetLastWin32Error();
        var message = Marshal.GetPInvokeErrorMessage(error);
        return error switch
        {
            2 => new FileNotFoundException(message),                // ERROR_FILE_NOT_FOUND
            3 or 206 => new DirectoryNotFoundException(message),     // ERROR_PATH_NOT_FOUND, ERROR_FILENAME_EXCED_RANGE
            5 => new UnauthorizedAccessException(message),           // ERROR_ACCESS_DENIED
            123 or 161 => new ArgumentException(message, paramName), // ERROR_INVALID_NAME, ERROR_BAD_PATHNAME
            _ => new IOException(message, unchecked((int)0x80070000) | error),
        };
    }

    internal static bool ExistsEntry(string path, out bool isDirectory)
    {
        // isDirectory is true only for an existing directory; a file sets it false and still
        // returns true.
        isDirectory = Directory.Exists(path);
        return isDirectory || File.Exists(path);
    }

    /// <summary>
    /// Clears the read-only attribute so that the file can be deleted.
    /// </summary>
    internal static void SetReadWrite(string path, string normalizedPath)
    {
        var attributes = File.GetAttributes(normalizedPath);
        // The other attributes are kept; only the read-only bit is removed.
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(normalizedPath, attributes & ~FileAttributes.ReadOnly);
    }

    internal static uint ToWin32Flags(FileAccess access)
    {
        uint flags = 0;
        // FileAccess.ReadWrite sets both bits, giving 0xC0000000.
        if ((access & FileAccess.Read) != 0)
            flags |= GenericRead;
        if ((access & FileAccess.Write) != 0)
            flags |= GenericWrite;
        return flags;
    }

    internal static bool StringIsNullOrWhiteSpace(string value) => string.IsNullOrWhiteSpace(value);
}
