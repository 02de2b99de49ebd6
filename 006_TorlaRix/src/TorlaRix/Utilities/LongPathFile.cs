/*
 * Static file helpers that work past the classic Windows path limit. Paths go through
 * LongPathUtils.NormalizeLongPath before the raw Kernel32 calls DeleteFile, MoveFile, CopyFile and
 * CreateFile, and a failed call becomes an exception built from the last Win32 error. Open and
 * Create use the ordinary FileStream constructor for paths under 260 characters. Longer paths get
 * a SafeFileHandle from CreateFile, which is wrapped in a FileStream. The read and write helpers
 * all build on Open or Create.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace TorlaRix.Utilities;

internal static class LongPathFile
{
    #region Functions

    /// <summary>
    /// Returns false for null or empty input and for a directory, so only an existing file counts.
    /// </summary>
    internal static bool Exists(string stFilePath)
    {
        // Code from System.IO.File.InternalExists does not check Path.MaxPath
        if (string.IsNullOrEmpty(stFilePath))
            return false;

        return
            LongPathUtils.ExistsEntry(stFilePath, out var isDir) &&
            !isDir;
    }

    // https://github.com/dotnet/runtime/blob/8e024c12d85cb6979cd505516f6a1341bd7e859f/src/libraries/System.Private.CoreLib/src/System/IO/File.cs#L178
    internal static void Delete(
        string stFilePath,
        bool bChangePermissions = false,
        bool bIgnoreNonExisting = true)
    {
        // By default a missing file is a silent no-op. With bIgnoreNonExisting false, the missing
        // file reaches DeleteFile and its failure throws.
        if (bIgnoreNonExisting && !Exists(stFilePath))
            return;

        var normalizedPath = LongPathUtils.NormalizeLongPath(stFilePath, "path");
        // SetReadWrite gets both the original and the normalized path and runs before the delete
        // is attempted.
        if (bChangePermissions)
            LongPathUtils.SetReadWrite(stFilePath, normalizedPath);
        if (!Kernel32.DeleteFile(normalizedPath))
            throw LongPathUtils.CreateExceptionFromGetLastWin32Error("path");
    }

    internal static void Move(string stSourcePath, string stDestPath)
    {
        var normalizedSourcePath = LongPathUtils.NormalizeLongPath(stSourcePath, "sourcePath");
        var normalizedDestPath = LongPathUtils.NormalizeLongPath(stDestPath, "destinationPath");
        if (!Kernel32.MoveFile(normalizedSourcePath, normalizedDestPath))
            throw LongPathUtils.CreateExceptionFromGetLastWin32Error("path");
    }

    internal static void Copy(
        string stSourcePath,
        string stDestPath,
        bool bOverwrite = false)
    {
        var normalizedSourcePath = LongPathUtils.NormalizeLongPath(stSourcePath, "sourcePath");
        var normalizedDestPath = LongPathUtils.NormalizeLongPath(stDestPath, "destinationPath");
        // CopyFile takes a fail-if-exists flag, so bOverwrite is negated: the default false makes
        // an existing destination an error.
        if (!Kernel32.CopyFile(normalizedSourcePath, normalizedDestPath, !bOverwrite))
            throw LongPathUtils.CreateExceptionFromGetLastWin32Error("path");
    }

    // https://github.com/dotnet/runtime/blob/040e4d72ac5a19b1386edffa2c32ef84085a36a0/src/libraries/System.Private.CoreLib/src/System/IO/FileStream.Win32.cs#L64
    internal static FileStream Open(
        string stPath,
        FileMode mode,
        FileAccess access,
        FileShare share,
        int bufferSize = 0,
        FileFlagsAndAttributes options = FileFlagsAndAttributes.None)
    {
        // A bufferSize of 0 falls back to 0x400 (1024) bytes.
        if (bufferSize == 0)
            bufferSize = 0x400;

        // Microsoft.Win32.SafeHandles.SafeFileHandle won't support file names >= standard windows path limit
        if (stPath.Length < 260)
            return new FileStream(stPath, mode, access, share, bufferSize, (options & FileFlagsAndAttributes.Overlapped) == FileFlagsAndAttributes.Overlapped);

        // The normalized long path is opened with CreateFile and its handle is passed to
        // FileStream. In both branches, async mode comes from the Overlapped flag.
        var normalizedPath = LongPathUtils.NormalizeLongPath(stPath, "path");
        var handle = CreateFile(normalizedPath, mode, access, share, options);
        return new FileStream(handle, access: access, bufferSize: bufferSize, isAsync: (options & FileFlagsAndAttributes.Overlapped) == FileFlagsAndAttributes.Overlapped);
    }

    // https://github.com/dotnet/runtime/blob/18760eb8a422e3d942b3792a0a151568851a1a0d/src/libraries/System.Private.CoreLib/src/System/IO/File.cs#L680
    internal static FileStream Create(string stPath)
    {
        // The settings are fixed: create or truncate, read/write access, no sharing, a 4096-byte
        // buffer, synchronous.
        var mode = FileMode.Create;
        var access = FileAccess.ReadWrite;
        var share = FileShare.None;
        var bufferSize = 4096;
        var options = FileFlagsAndAttributes.None;

        // Microsoft.Win32.SafeHandles.SafeFileHandle won't support file names >= standard windows path limit
        if (stPath.Length < 260)
            return new FileStream(stPath, mode, access, share, bufferSize, (options & FileFlagsAndAttributes.Overlapped) == FileFlagsAndAttributes.Overlapped);

        var normalizedPath = LongPathUtils.NormalizeLongPath(stPath, "path");
        var handle = CreateFile(normalizedPath, mode, access, share, options);
        return new FileStream(handle, access: access, bufferSize: bufferSize, isAsync: (options & FileFlagsAndAttributes.Overlapped) == FileFlagsAndAttributes.Overlapped);
    }

    internal static StreamWriter CreateText(string stPath)
    {
        // The writer owns the stream, so disposing the writer closes the file.
        return new StreamWriter(Create(stPath));
    }

    internal static void WriteAllBytes(string stPath, byte[] bytes)
    {
        // FileMode.Create truncates an existing file. FileShare.Read lets others read during the
        // write, and the using statement disposes the stream afterwards.
        using var fs = Open(stPath, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileFlagsAndAttributes.None);
        fs.Write(bytes, 0, bytes.Length);
    }

    private static SafeFileHandle CreateFile(
        string stNormalizedPath,
        FileMode mode,
        FileAccess access,
        FileShare share,
        FileFlagsAndAttributes options)
    {
        // Managed FileAccess is mapped to Win32 access bits, while FileMode and FileShare are
        // passed as they are.
        var win32Access = LongPathUtils.ToWin32Flags(access);
        var handle = Kernel32.CreateFile(
            stNormalizedPath,
            win32Access,
            share,
            IntPtr.Zero,
            mode,
            options,
            IntPtr.Zero);
        // Kernel32.CreateFile signals failure with an invalid handle rather than an exception, so
        // the handle is checked here.
        if (handle.IsInvalid)
            throw LongPathUtils.CreateExceptionFromGetLastWin32Error("path");

        return handle;
    }

    // https://github.com/dotnet/runtime/blob/29513b2da4f458c0ec0e237dedd682706ea3e9b8/src/libraries/System.Private.CoreLib/src/System/IO/File.cs#L485
    internal static FileStream OpenRead(string path) =>
        Open(path, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileFlagsAndAttributes.Readonly);

    // https://github.com/dotnet/runtime/blob/040e4d72ac5a19b1386edffa2c32ef84085a36a0/src/libraries/System.Private.CoreLib/src/System/IO/File.cs#L927
    internal static byte[] ReadAllBytes(string stPath)
    {
        using var fs = Open(stPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var len = fs.Length;
        // A file over int.MaxValue bytes cannot fit in one byte array, so it is rejected.
        if (len > int.MaxValue)
            throw new IOException("File too long");

        var count = (int)len;
        var totalRead = 0;
        var bytes = new byte[count];
        // Read may return fewer bytes than requested, so the loop runs until count bytes are in. A
        // zero read before then means the stream ended early, and it throws.
        while (totalRead < count)
        {
            var read = fs.Read(bytes, totalRead, count - totalRead);
            if (read == 0)
                throw new IOException("EndOfFile");

            totalRead += read;
        }

        return bytes;
    }

    internal static string ReadAllText(string stPath)
    {
        using var fs = Open(stPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // StreamReader detects the encoding from a byte order mark and otherwise decodes as UTF-8.
        using var sr = new StreamReader(fs);
        return sr.ReadToEnd();
    }

    #endregion
}
