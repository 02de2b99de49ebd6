/*
 * Reads an Int32 into AssemblyId, then reads one string and discards it, so the input only moves
 * past it.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class BinaryAssembly {
        public int AssemblyId { get; private set; }
        public void Read(BinaryParser input) {
            this.AssemblyId = input.ReadInt32();
            _ = input.ReadString();
        }
    }
}
