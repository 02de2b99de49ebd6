/*
 * Reads an Int32 ObjectId and then a string Value from the parser, and this read order decides
 * which input lands in each property.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class BinaryObjectString {
        public int ObjectId { get; private set; }
        public string Value { get; private set; }

        public void Read(BinaryParser input) {
            this.ObjectId = input.ReadInt32();
            this.Value = input.ReadString();
        }
    }
}
