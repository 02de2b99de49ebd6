/*
 * Maps primitive type codes to framework types and to their full type names. BinaryParser uses the
 * type to allocate primitive arrays and the array name to label them.
 */
using System;
using System.Runtime.Serialization;

namespace ValreFen.Utilities.Components.Serialization.Internal
{
    /// <summary>
    /// Names of the types that the binary format's type codes stand for.
    /// </summary>
    internal static class Converter
    {
        public const string TypeofString = "System.String";
        public const string TypeofObject = "System.Object";
        public const string TypeofObjectArray = "System.Object[]";
        public const string TypeofStringArray = "System.String[]";

        /// <summary>
        /// Indexed by the InternalPrimitiveType value: for example, Int32 (8) gives typeof(int).
        /// Slots 0, 4 and 17 are null because those codes have no framework type.
        /// </summary>
        private static readonly Type[] s_primitiveTypes =
        {
            null, typeof(bool), typeof(byte), typeof(char), null, typeof(decimal), typeof(double), typeof(short),
            typeof(int), typeof(long), typeof(sbyte), typeof(float), typeof(TimeSpan), typeof(DateTime),
            typeof(ushort), typeof(uint), typeof(ulong), null, typeof(string),
        };

        public static Type ToSystemType(InternalPrimitiveType primitiveType)
        {
            var index = (int)primitiveType;
            // Both a code past the table and a null slot throw. For example, String (18) gives
            // typeof(string), while Null (17) or 19 throws.
            return (index < s_primitiveTypes.Length ? s_primitiveTypes[index] : null)
                ?? throw new SerializationException($"Invalid primitive type {primitiveType}.");
        }

        public static string ToType(InternalPrimitiveType primitiveType) => ToSystemType(primitiveType).FullName;

        /// <summary>
        /// For example, Double gives "System.Double[]".
        /// </summary>
        public static string ToArrayType(InternalPrimitiveType primitiveType) => ToType(primitiveType) + "[]";
    }
}
