/*
 * The input holds no type byte here, so the caller must set PrimitiveType before Read, which only
 * reads Value.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class MemberPrimitiveUnTyped {
        public InternalPrimitiveType PrimitiveType { get; set; }
        public DeserializedObject Value { get; private set; }

        public void Read(BinaryParser input) {
            this.Value = input.ReadValue(this.PrimitiveType);
        }
    }
}
