/*
 * Read takes the parser but consumes no input and stores no state.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class MessageEnd {
        public void Read(BinaryParser input) {
        }
    }
}
