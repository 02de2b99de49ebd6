/*
 * Gives the one-byte record type codes that BinaryParser reads first in every record and switches
 * on. The numbers are read straight from the stream, so changing one breaks parsing.
 */
namespace ValreFen.Utilities.Components.Serialization.Internal
{
    /// <summary>
    /// Record types of the binary format (MS-NRBF RecordTypeEnumeration).
    /// </summary>
    internal enum BinaryHeader : byte
    {
        SerializedStreamHeader = 0,
        Object = 1,
        /// <summary>
        /// ObjectWithMap and ObjectWithMapAssemId have no case in BinaryParser.ReadRecord and fall
        /// to its unsupported-record exception.
        /// </summary>
        ObjectWithMap = 2,
        ObjectWithMapAssemId = 3,
        ObjectWithMapTyped = 4,
        ObjectWithMapTypedAssemId = 5,
        ObjectString = 6,
        Array = 7,
        MemberPrimitiveTyped = 8,
        MemberReference = 9,
        ObjectNull = 10,
        MessageEnd = 11,
        Assembly = 12,
        ObjectNullMultiple256 = 13,
        ObjectNullMultiple = 14,
        ArraySinglePrimitive = 15,
        ArraySingleObject = 16,
        ArraySingleString = 17,
    }
}
