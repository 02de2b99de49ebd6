/*
 * Reads a single Int32 from the parser and stores it in IdRef.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class MemberReference {
        public int IdRef { get; private set; }
        public void Read(BinaryParser input) {
            this.IdRef = input.ReadInt32();
        }
    }
}
