/*
 * Turns the type codes of a binary serialization stream into type names. ReadTypeInfo runs first
 * and reads only the extra type information that a BinaryType code needs. TypeFromInfo then takes
 * the same code and that information and returns a type name, a primitive kind, and whether the
 * slot is a variant that can hold any object. The two switches must stay in step, since
 * TypeFromInfo casts or converts exactly what ReadTypeInfo returned for that code.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace ValreFen.Utilities.Components.Serialization.Internal
{
    /// <remarks>
    /// https://github.com/dotnet/corert/blob/master/src/System.Private.CoreLib/src/System/Runtime/Serialization/Formatters/Internal/BinaryConverter.cs
    ///
    /// The large switch statements, however, are replicated from the original code.
    ///
    /// </remarks>
    [ExcludeFromCodeCoverage]
    internal static class BinaryConverter
    {
        public static object ReadTypeInfo(BinaryType binaryType, BinaryParser parser, out int assemblyId)
        {
            object typeInformation = null;
            assemblyId = 0;

            switch (binaryType)
            {
                case BinaryType.Primitive:
                case BinaryType.PrimitiveArray:
                    // Primitive kinds are followed by one byte naming the primitive, which is
                    // boxed here and cast back in TypeFromInfo.
                    typeInformation = (InternalPrimitiveType)parser.ReadByte();
                    break;
                case BinaryType.String:
                case BinaryType.Object:
                case BinaryType.ObjectArray:
                case BinaryType.StringArray:
                    // The code alone fully describes these kinds, so nothing is read and the
                    // information stays null.
                    break;
                case BinaryType.ObjectUrt:
                    typeInformation = parser.ReadString();
                    break;
                case BinaryType.ObjectUser:
                    typeInformation = parser.ReadString();
                    // User types carry an assembly id after the type name; for every other kind
                    // assemblyId stays 0.
                    assemblyId = parser.ReadInt32();
                    break;
                default:
                    throw new SerializationException("Serialization_TypeRead");
            }

            return typeInformation;
        }

        public static void TypeFromInfo(BinaryType binaryType, object typeInformation, out InternalPrimitiveType primitiveType, out string type, out bool isVariant)
        {
            isVariant = false;
            primitiveType = InternalPrimitiveType.Invalid;
            type = null;

            switch (binaryType)
            {
                case BinaryType.Primitive:
                    primitiveType = (InternalPrimitiveType)typeInformation;
                    type = Converter.ToType(primitiveType);
                    break;
                case BinaryType.String:
                    type = Converter.TypeofString;
                    break;
                case BinaryType.Object:
                    type = Converter.TypeofObject;
                    // A plain object slot is variant, because the value that follows gives its
                    // actual type.
                    isVariant = true;
                    break;
                case BinaryType.ObjectArray:
                    type = Converter.TypeofObjectArray;
                    break;
                case BinaryType.StringArray:
                    type = Converter.TypeofStringArray;
                    break;
                case BinaryType.PrimitiveArray:
                    primitiveType = (InternalPrimitiveType)typeInformation;
                    type = Converter.ToArrayType(primitiveType);
                    break;
                case BinaryType.ObjectUrt:
                case BinaryType.ObjectUser:
                    // Null information leaves type null here instead of throwing.
                    if (typeInformation != null)
                    {
                        type = typeInformation.ToString();
                        // A named type equal to the object type name is treated as variant, the
                        // same as BinaryType.Object.
                        if (type == Converter.TypeofObject)
                        {
                            isVariant = true;
                        }
                    }
                    break;
                default:
                    throw new SerializationException("Serialization_TypeRead");
            }
        }
    }
}
