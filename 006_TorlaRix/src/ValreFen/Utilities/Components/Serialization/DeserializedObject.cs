/*
 * Each DeserializedObject is one node of a deserialized object graph, tagged by its Type name. The
 * factory method that built it decides which of Object, ObjectArray, PrimitiveArray or Value holds
 * its content. Setters are private, so callers build nodes through the factories and then fill the
 * returned dictionary or array in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization
{
    [ExcludeFromCodeCoverage]
    public struct DeserializedObject
    {
        public static DeserializedObject CreateNull()
        {
            // The default struct has a null Type, which is exactly what IsNull tests; every other
            // factory rejects a null type.
            return default;
        }

        public static DeserializedObject CreateObject(string type)
        {
            return new DeserializedObject
            {
                Type = type ?? throw new ArgumentNullException(nameof(type)),
                Object = new Dictionary<string, DeserializedObject>()
            };
        }

        public static DeserializedObject CreateArray(string type, int length)
        {
            // Slots start as default structs, so each reads IsNull until the caller assigns it.
            return new DeserializedObject
            {
                Type = type ?? throw new ArgumentNullException(nameof(type)),
                ObjectArray = new DeserializedObject[length]
            };
        }

        public static DeserializedObject CreateArray(string type, Array primitiveArray)
        {
            return new DeserializedObject
            {
                Type = type ?? throw new ArgumentNullException(nameof(type)),
                PrimitiveArray = primitiveArray ?? throw new ArgumentNullException(nameof(primitiveArray))
            };
        }

        public static DeserializedObject CreateValue(object value)
        {
            return new DeserializedObject()
            {
                Type = value?.GetType()?.FullName ?? throw new ArgumentNullException(nameof(value)),
                Value = value
            };
        }

        public string Type { get; private set; }
        public Dictionary<string, DeserializedObject> Object { get; private set; }
        public DeserializedObject[] ObjectArray { get; private set; }
        public Array PrimitiveArray { get; private set; }
        public object Value { get; private set; }
        public bool IsNull => Type == null;
    }
}
