/*
 * Turns an MS-NRBF byte stream into a tree of DeserializedObject values. Deserialize checks the
 * stream header, then calls ReadRecord until the end record; each record that carries class
 * metadata or an array reads its members or elements through ReadSlot, which calls ReadRecord
 * again for nested records. Object records are registered by id in _objects, and class metadata in
 * _maps so later records can reuse it. References are only queued in _fixups while reading,
 * because they may point forward, and are all set after the end record, before the root is looked
 * up. One instance holds the state of a single stream, so it should not be reused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace ValreFen.Utilities.Components.Serialization.Internal
{
    /// <summary>
    /// Reads a stream in the binary formatter's format (MS-NRBF) into a graph of <see cref="DeserializedObject"/>
    /// without creating any of the serialized types. Assembly names are not kept; class types are named only.
    /// </summary>
    internal sealed class BinaryParser
    {
        /// <summary>
        /// Reads from the caller's stream with UTF-8 for length-prefixed strings and chars.
        /// </summary>
        private readonly BinaryReader _reader;
        /// <summary>
        /// Every record that has an object id, keyed by that id; it is the lookup table for
        /// references and for the root.
        /// </summary>
        private readonly Dictionary<int, DeserializedObject> _objects = new Dictionary<int, DeserializedObject>();
        /// <summary>
        /// Class metadata keyed by the id of the record that defined it; Object records name it by
        /// MapId.
        /// </summary>
        private readonly Dictionary<int, BinaryObjectWithMapTyped> _maps = new Dictionary<int, BinaryObjectWithMapTyped>();
        /// <summary>
        /// Pending reference targets with the setter that stores each one, applied in order after
        /// the whole stream is read.
        /// </summary>
        private readonly List<(int IdRef, Action<DeserializedObject> Set)> _fixups = new List<(int, Action<DeserializedObject>)>();

        public BinaryParser(Stream input)
        {
            // leaveOpen is true, so the caller keeps ownership of the stream.
            _reader = new BinaryReader(input ?? throw new ArgumentNullException(nameof(input)), Encoding.UTF8, true);
        }

        public byte ReadByte() => _reader.ReadByte();

        public int ReadInt32() => _reader.ReadInt32();

        public string ReadString() => _reader.ReadString();

        /// <summary>
        /// Reads one bare value of the given primitive code. Decimal is stored as text and parsed
        /// with the invariant culture, TimeSpan and DateTime as 64-bit ticks, and Null consumes no
        /// bytes; Invalid and any undefined code throw.
        /// </summary>
        public DeserializedObject ReadValue(InternalPrimitiveType primitiveType)
        {
            object value = primitiveType switch
            {
                InternalPrimitiveType.Boolean => _reader.ReadBoolean(),
                InternalPrimitiveType.Byte => _reader.ReadByte(),
                InternalPrimitiveType.Char => _reader.ReadChar(),
                InternalPrimitiveType.Decimal => decimal.Parse(_reader.ReadString(), CultureInfo.InvariantCulture),
                InternalPrimitiveType.Double => _reader.ReadDouble(),
                InternalPrimitiveType.Int16 => _reader.ReadInt16(),
                InternalPrimitiveType.Int32 => _reader.ReadInt32(),
                InternalPrimitiveType.Int64 => _reader.ReadInt64(),
                InternalPrimitiveType.SByte => _reader.ReadSByte(),
                InternalPrimitiveType.Single => _reader.ReadSingle(),
                InternalPrimitiveType.TimeSpan => new TimeSpan(_reader.ReadInt64()),
                InternalPrimitiveType.DateTime => ToDateTime(_reader.ReadInt64()),
                InternalPrimitiveType.UInt16 => _reader.ReadUInt16(),
                InternalPrimitiveType.UInt32 => _reader.ReadUInt32(),
                InternalPrimitiveType.UInt64 => _reader.ReadUInt64(),
                InternalPrimitiveType.String => _reader.ReadString(),
                InternalPrimitiveType.Null => null,
                _ => throw new SerializationException($"Invalid primitive type {primitiveType}."),
            };
            // A Null code becomes a null object rather than a null reference, so callers always
            // get a DeserializedObject.
            return value == null ? DeserializedObject.CreateNull() : DeserializedObject.CreateValue(value);
        }

        /// <summary>
        /// Reads the whole stream up to its end record and returns the root object.
        /// </summary>
        public DeserializedObject Deserialize()
        {
            if ((BinaryHeader)ReadByte() != BinaryHeader.SerializedStreamHeader)
            {
                throw new SerializationException("The stream does not start with a binary serialization header.");
            }
            // The header's fields come in a fixed order: root id, header id, major version, minor
            // version; only version 1.0 is accepted.
            var rootId = ReadInt32();
            _ = ReadInt32(); // header id
            var majorVersion = ReadInt32();
            var minorVersion = ReadInt32();
            if (majorVersion != 1 || minorVersion != 0)
            {
                throw new SerializationException($"Binary format version {majorVersion}.{minorVersion} is not supported.");
            }

            // Top-level records are read for their side effects; anything that has an id is
            // reachable through _objects. A stream cut off before its end record ends in the
            // reader's end-of-stream exception.
            while (ReadRecord(out _, out _, out _) != BinaryHeader.MessageEnd)
            {
            }

            // References may point to objects that come later in the stream, so they are resolved last.
            foreach (var fixup in _fixups)
            {
                // A reference to an id that no record registered throws here.
                fixup.Set(GetObject(fixup.IdRef));
            }
            // The root is looked up only after fixups, so any references inside it are already
            // set.
            return GetObject(rootId);
        }

        /// <summary>
        /// Returns the record type and fills at most one result: a value for records that carry
        /// one, idRef for a reference, nullCount for a null record. The defaults are a null object
        /// and zeros, which ReadSlot treats as "no reference" and "not a null run".
        /// </summary>
        private BinaryHeader ReadRecord(out DeserializedObject value, out int idRef, out int nullCount)
        {
            value = DeserializedObject.CreateNull();
            idRef = 0;
            nullCount = 0;
            var header = (BinaryHeader)ReadByte();
            switch (header)
            {
                case BinaryHeader.Object:
                    var binaryObject = new BinaryObject();
                    binaryObject.Read(this);
                    // An Object record reuses the member layout of an earlier typed-map record; it
                    // fails if that metadata has not been read yet.
                    if (!_maps.TryGetValue(binaryObject.MapId, out var map))
                    {
                        throw new SerializationException($"Unknown class metadata {binaryObject.MapId}.");
                    }
                    value = ReadMembers(binaryObject.ObjectId, map);
                    break;
                case BinaryHeader.ObjectWithMapTyped:
                case BinaryHeader.ObjectWithMapTypedAssemId:
                    var newMap = new BinaryObjectWithMapTyped { BinaryHeader = header };
                    newMap.Read(this);
                    // The map is stored before its members are read, so Object records that
                    // follow, including nested ones, can refer to it.
                    _maps[newMap.ObjectId] = newMap;
                    value = ReadMembers(newMap.ObjectId, newMap);
                    break;
                case BinaryHeader.ObjectString:
                    var objectString = new BinaryObjectString();
                    objectString.Read(this);
                    // Strings are registered too, so a later reference to the same id resolves to
                    // this value.
                    value = Register(objectString.ObjectId, DeserializedObject.CreateValue(objectString.Value));
                    break;
                case BinaryHeader.Array:
                    value = ReadBinaryArray();
                    break;
                case BinaryHeader.ArraySinglePrimitive:
                    var primitiveArrayId = ReadInt32();
                    var primitiveArrayLength = ReadInt32();
                    // For a single-dimension primitive array the element code follows the id and
                    // length.
                    value = ReadPrimitiveArray(primitiveArrayId, primitiveArrayLength, (InternalPrimitiveType)ReadByte());
                    break;
                case BinaryHeader.ArraySingleObject:
                case BinaryHeader.ArraySingleString:
                    var arrayId = ReadInt32();
                    var arrayLength = ReadInt32();
                    // These arrays carry no element type info; every element is read as a full
                    // record.
                    value = header == BinaryHeader.ArraySingleObject
                        ? ReadArray(arrayId, arrayLength, Converter.TypeofObjectArray, BinaryType.Object, null)
                        : ReadArray(arrayId, arrayLength, Converter.TypeofStringArray, BinaryType.String, null);
                    break;
                case BinaryHeader.MemberPrimitiveTyped:
                    var primitive = new MemberPrimitiveTyped();
                    primitive.Read(this);
                    // A typed primitive record has no object id and is returned without
                    // registering it.
                    value = primitive.Value;
                    break;
                case BinaryHeader.MemberReference:
                    var reference = new MemberReference();
                    reference.Read(this);
                    // A reference carries only the target id; the value stays null and the target
                    // is set later through _fixups.
                    idRef = reference.IdRef;
                    break;
                case BinaryHeader.ObjectNull:
                case BinaryHeader.ObjectNullMultiple256:
                case BinaryHeader.ObjectNullMultiple:
                    var objectNull = new ObjectNull();
                    objectNull.Read(this, header);
                    nullCount = objectNull.NullCount;
                    break;
                case BinaryHeader.Assembly:
                    // The assembly record is read past and discarded.
                    new BinaryAssembly().Read(this);
                    break;
                case BinaryHeader.MessageEnd:
                    new MessageEnd().Read(this);
                    break;
                default:
                    throw new SerializationException($"Record type {header} is not supported.");
            }
            return header;
        }

        /// <summary>
        /// Registers the new object under its id, then reads members in the map's order and stores
        /// each under its member name.
        /// </summary>
        private DeserializedObject ReadMembers(int objectId, BinaryObjectWithMapTyped map)
        {
            var result = Register(objectId, DeserializedObject.CreateObject(map.Name));
            for (var i = 0; i < map.MemberCount; i++)
            {
                var name = map.MemberNames[i];
                ReadSlot(map.MemberBinaryTypes[i], map.MemberTypeInformations[i], v => result.Object[name] = v);
            }
            return result;
        }

        /// <summary>
        /// Reads one member or array element and returns how many slots it fills (null runs fill several).
        /// Null slots are left unset.
        /// </summary>
        private int ReadSlot(BinaryType binaryType, object typeInformation, Action<DeserializedObject> set)
        {
            // typeInformation must then be an InternalPrimitiveType, since primitive members carry
            // no record header to say what follows.
            if (binaryType == BinaryType.Primitive)
            {
                // Primitive members are written as bare values without a record header.
                var member = new MemberPrimitiveUnTyped { PrimitiveType = (InternalPrimitiveType)typeInformation };
                member.Read(this);
                set(member.Value);
                return 1;
            }

            BinaryHeader header;
            DeserializedObject value;
            int idRef, nullCount;
            do
            {
                // A library record may precede the first object of its assembly.
                header = ReadRecord(out value, out idRef, out nullCount);
            }
            while (header == BinaryHeader.Assembly);

            // Reaching the end record while a member or element is still expected means the data
            // is truncated.
            if (header == BinaryHeader.MessageEnd)
            {
                throw new SerializationException("Unexpected end of the serialized data.");
            }
            if (idRef != 0)
            {
                _fixups.Add((idRef, set));
            }
            else if (nullCount == 0)
            {
                set(value);
            }
            // A single value fills one slot; a null run reports its count. For example, an
            // ObjectNullMultiple256 covering 3 elements returns 3, and ReadArray moves its index
            // forward by 3.
            return Math.Max(nullCount, 1);
        }

        private DeserializedObject ReadArray(int objectId, int length, string type, BinaryType elementType, object elementTypeInformation)
        {
            var result = Register(objectId, DeserializedObject.CreateArray(type, length));
            for (var i = 0; i < length;)
            {
                // Each setter must capture its own copy of the index, because referenced elements
                // are set after the loop, when i has its final value.
                var index = i;
                // For length 5 with element records value, null run of 3, value, i goes 0, 1, 4,
                // 5.
                i += ReadSlot(elementType, elementTypeInformation, v => result.ObjectArray[index] = v);
            }
            return result;
        }

        /// <summary>
        /// Reads length bare values into a typed array. For example, Int32 with length 3 gives an
        /// int[3] named "System.Int32[]".
        /// </summary>
        private DeserializedObject ReadPrimitiveArray(int objectId, int length, InternalPrimitiveType primitiveType)
        {
            // ToSystemType throws for codes without a framework type, including Null, before any
            // element is read.
            var values = Array.CreateInstance(Converter.ToSystemType(primitiveType), length);
            for (var i = 0; i < length; i++)
            {
                values.SetValue(ReadValue(primitiveType).Value, i);
            }
            return Register(objectId, DeserializedObject.CreateArray(Converter.ToArrayType(primitiveType), values));
        }

        private DeserializedObject ReadBinaryArray()
        {
            var objectId = ReadInt32();
            var arrayType = ReadByte();
            // Only array type 0 with rank 1 passes the check below.
            var rank = ReadInt32();
            // Only BinaryArrayTypeEnumeration.Single (one dimension, lower bound 0) is written for the data read here.
            if (arrayType != 0 || rank != 1)
            {
                throw new SerializationException($"Array type {arrayType} with rank {rank} is not supported.");
            }
            var length = ReadInt32();
            var elementType = (BinaryType)ReadByte();
            // The element type info is read from the stream, then resolved to either a primitive
            // code or a type name.
            var typeInformation = BinaryConverter.ReadTypeInfo(elementType, this, out _);
            BinaryConverter.TypeFromInfo(elementType, typeInformation, out var primitiveType, out var type, out _);
            return elementType == BinaryType.Primitive
                ? ReadPrimitiveArray(objectId, length, primitiveType)
                : ReadArray(objectId, length, (type ?? Converter.TypeofObject) + "[]", elementType, typeInformation);
        }

        private DeserializedObject Register(int objectId, DeserializedObject value)
        {
            // A later record with the same id replaces the earlier one.
            _objects[objectId] = value;
            return value;
        }

        private DeserializedObject GetObject(int objectId)
        {
            return _objects.TryGetValue(objectId, out var value)
                ? value
                : throw new SerializationException($"The serialized data has no object {objectId}.");
        }

        /// <summary>
        /// The top two bits hold the DateTimeKind, the rest the ticks.
        /// </summary>
        private static DateTime ToDateTime(long data)
        {
            // The top two bits give the kind. For example, bits 01 give 1 (Utc), and both 10 and
            // 11 map to Local; the remaining 62 bits are the ticks.
            var kind = (int)((ulong)data >> 62);
            return new DateTime(data & 0x3FFFFFFFFFFFFFFF, kind >= 2 ? DateTimeKind.Local : (DateTimeKind)kind);
        }
    }
}
