namespace ValreFen.Utilities.Components.Serialization.Internal
{
    /// <summary>
    /// Member and element types of the binary format (MS-NRBF BinaryTypeEnumeration).
    /// </summary>
    internal enum BinaryType : byte
    {
        Primitive = 0,
        String = 1,
        Object = 2,
        ObjectUrt = 3,
        ObjectUser = 4,
        ObjectArray = 5,
        StringArray = 6,
        PrimitiveArray = 7,
    }
}
