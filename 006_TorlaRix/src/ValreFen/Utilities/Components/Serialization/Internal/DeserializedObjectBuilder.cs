using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace ValreFen.Utilities.Components.Serialization.Internal
{
    /// <summary>
    /// Creates objects from a <see cref="DeserializedObject"/> graph and sets their fields by member name, as the
    /// binary formatter did. Members are matched to fields without "Base+" prefixes, underscores, backing-field
    /// decoration and case, so that fields renamed since the data was written still match. A Hashtable is rebuilt
    /// from its Keys and Values.
    /// </summary>
    internal sealed class DeserializedObjectBuilder
    {
        private readonly Func<string, Type> _bindToType;
        private readonly Dictionary<object, object> _built = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        /// <param name="bindToType">Returns the type for a serialized type name, or null if it is unknown.</param>
        public DeserializedObjectBuilder(Func<string, Type> bindToType)
        {
            _bindToType = bindToType ?? throw new ArgumentNullException(nameof(bindToType));
        }

        /// <summary>
        /// The framework type of that name (Guid, Version, Hashtable, ArrayList keep their names), else null.
        /// </summary>
        public static Type FrameworkType(string typeName)
        {
            return typeName.StartsWith("System.", StringComparison.Ordinal) ? Type.GetType(typeName) : null;
        }

        public object Build(DeserializedObject source)
        {
            if (source.IsNull)
            {
                return null;
            }
            if (source.Value != null)
            {
                return source.Value;
            }
            if (source.PrimitiveArray != null)
            {
                return source.PrimitiveArray;
            }
            if (source.ObjectArray != null)
            {
                if (_built.TryGetValue(source.ObjectArray, out var existingArray))
                {
                    return existingArray;
                }
                var array = new object[source.ObjectArray.Length];
                _built[source.ObjectArray] = array;
                for (var i = 0; i < array.Length; i++)
                {
                    array[i] = Build(source.ObjectArray[i]);
                }
                return array;
            }
            if (_built.TryGetValue(source.Object, out var existing))
            {
                return existing;
            }

            var type = _bindToType(source.Type) ?? throw new SerializationException($"The type {source.Type} is unknown.");
            if (type == typeof(Hashtable))
            {
                var table = new Hashtable();
                _built[source.Object] = table;
                var keys = (object[])Build(source.Object["Keys"]);
                var values = (object[])Build(source.Object["Values"]);
                for (var i = 0; i < keys.Length; i++)
                {
                    table[keys[i]] = values[i];
                }
                return table;
            }

            var target = RuntimeHelpers.GetUninitializedObject(type);
            _built[source.Object] = target;
            Populate(target, source.Object);
            return target;
        }

        /// <summary>
        /// Sets the fields of <paramref name="target"/> from the members; members without a field are skipped.
        /// </summary>
        public void Populate(object target, Dictionary<string, DeserializedObject> members)
        {
            var fields = new Dictionary<string, FieldInfo>(StringComparer.OrdinalIgnoreCase);
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    fields.TryAdd(Normalize(field.Name), field);
                }
            }

            foreach (var member in members)
            {
                if (fields.TryGetValue(Normalize(member.Key), out var field))
                {
                    field.SetValue(target, ToFieldType(Build(member.Value), field.FieldType));
                }
            }
        }

        private static object ToFieldType(object value, Type fieldType)
        {
            if (value is object[] items && fieldType.IsArray && fieldType != typeof(object[]))
            {
                var typed = Array.CreateInstance(fieldType.GetElementType(), items.Length);
                Array.Copy(items, typed, items.Length);
                return typed;
            }
            return value;
        }

        private static string Normalize(string name)
        {
            name = name.Substring(name.LastIndexOf('+') + 1);
            var backingFieldEnd = name.IndexOf(">k__BackingField", StringComparison.Ordinal);
            if (name.StartsWith("<", StringComparison.Ordinal) && backingFieldEnd > 0)
            {
                name = name.Substring(1, backingFieldEnd - 1);
            }
            if (name.StartsWith("m_", StringComparison.Ordinal))
            {
                name = name.Substring(2);
            }
            return name.TrimStart('_');
        }
    }
}
