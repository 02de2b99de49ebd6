using System;

namespace TorlaRix.Utilities;

/// <summary>
/// Win32 FILE_ATTRIBUTE_* and FILE_FLAG_* values passed to CreateFile.
/// </summary>
[Flags]
internal enum FileFlagsAndAttributes : uint
{
    None = 0,
    Readonly = 0x00000001,
    Overlapped = 0x40000000,
}
