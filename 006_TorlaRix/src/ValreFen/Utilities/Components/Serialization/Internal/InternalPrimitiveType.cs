/*
 * Gives the one-byte primitive codes that select ReadValue's branch and index Converter's type
 * table, so the numbers must stay as written; there is no member for 4.
 */
namespace ValreFen.Utilities.Components.Serialization.Internal
{
    /// <summary>
    /// Primitive types of the binary format (MS-NRBF PrimitiveTypeEnumeration).
    /// </summary>
    internal enum InternalPrimitiveType : byte
    {
        Invalid = 0,
        Boolean = 1,
        Byte = 2,
        Char = 3,
        Decimal = 5,
        Double = 6,
        Int16 = 7,
        Int32 = 8,
        Int64 = 9,
        SByte = 10,
        Single = 11,
        TimeSpan = 12,
        DateTime = 13,
        UInt16 = 14,
        UInt32 = 15,
        UInt64 = 16,
        Null = 17,
        String = 18,
    }
}
