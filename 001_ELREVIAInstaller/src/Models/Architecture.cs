namespace ELREVIA.Installer.Models
{
    /// <summary>
    /// The bitness of a product; the value is the number of bits.
    /// </summary>
    public enum Architecture
    {
        x86 = 32,
        x64 = 64,
        x32 = x86,
        Bit32 = x86,
        Bit64 = x64,
        X64 = x64
    }
}
