/*
 * Reads two Int32 values from the parser in order, first ObjectId and then MapId, so swapping the
 * reads would swap the values.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class BinaryObject {
        public int ObjectId { get; private set; }
        public int MapId { get; private set; }

        public void Read(BinaryParser input) {
            this.ObjectId = input.ReadInt32();
            this.MapId = input.ReadInt32();
        }
    }
}
