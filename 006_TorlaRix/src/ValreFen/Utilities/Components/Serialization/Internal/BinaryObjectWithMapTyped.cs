/*
 * Reads a record in this order: an Int32 ObjectId, a name, a member count, that many member names,
 * one type byte per member, extra type info per member, and an optional trailing assembly id. The
 * caller must set BinaryHeader before Read, because only that header decides whether the trailing
 * AssemblyId is read. The four per-member arrays share an index, so index i in each array
 * describes the same member.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class BinaryObjectWithMapTyped {
        public BinaryHeader BinaryHeader { get; set; }
        public int ObjectId { get; private set; }
        public string Name { get; private set; }
        public int MemberCount { get; private set; }
        public string[] MemberNames { get; private set; }
        public BinaryType[] MemberBinaryTypes { get; private set; }
        public object[] MemberTypeInformations { get; private set; }
        public int[] MemberAssemblyIds { get; private set; }
        public int AssemblyId { get; private set; }

        public void Read(BinaryParser input) {
            this.ObjectId = input.ReadInt32();
            this.Name = input.ReadString();
            this.MemberCount = input.ReadInt32();
            // A negative count is rejected before any array is sized, since allocating an array
            // with a negative length would throw OverflowException instead.
            if(this.MemberCount < 0) {
                throw new InvalidDataException("Member count must not be negative.");
            }

            var memberNames = new List<string>();
            for(var i = 0; i < this.MemberCount; i++) {
                memberNames.Add(input.ReadString());
            }

            this.MemberNames = memberNames.ToArray();
            this.MemberBinaryTypes = new BinaryType[this.MemberCount];
            this.MemberTypeInformations = new object[this.MemberCount];
            this.MemberAssemblyIds = new int[this.MemberCount];

            for(var i = 0; i < this.MemberCount; i++) {
                this.MemberBinaryTypes[i] = (BinaryType)input.ReadByte();
            }

            // Type info is read in a second pass, so every type byte comes before any member's
            // extra info in the input.
            for(var i = 0; i < this.MemberCount; i++) {
                switch (this.MemberBinaryTypes[i]) {
                    // For these two types the returned info is dropped and
                    // MemberTypeInformations[i] stays null, though the out value is still stored
                    // in MemberAssemblyIds[i].
                    case BinaryType.ObjectUrt:
                    case BinaryType.ObjectUser:
                        _ = BinaryConverter.ReadTypeInfo(this.MemberBinaryTypes[i], input, out this.MemberAssemblyIds[i]);
                        break;

                    default:
                        this.MemberTypeInformations[i] = BinaryConverter.ReadTypeInfo(this.MemberBinaryTypes[i], input, out this.MemberAssemblyIds[i]);
                        break;
                }
            }

            if(this.BinaryHeader == BinaryHeader.ObjectWithMapTypedAssemId) {
                this.AssemblyId = input.ReadInt32();
            }
        }
    }
}
