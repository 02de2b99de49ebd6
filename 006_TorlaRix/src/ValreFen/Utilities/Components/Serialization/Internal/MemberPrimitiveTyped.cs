/*
 * Reads one type byte, casts it to InternalPrimitiveType, and then has the parser read a value of
 * that type into Value, so the byte must come first.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class MemberPrimitiveTyped {
        public InternalPrimitiveType PrimitiveType { get; private set; }
        public DeserializedObject Value { get; private set; }

        public void Read(BinaryParser input) {
            this.PrimitiveType = (InternalPrimitiveType)input.ReadByte();
            this.Value = input.ReadValue(this.PrimitiveType);
        }
    }
}
