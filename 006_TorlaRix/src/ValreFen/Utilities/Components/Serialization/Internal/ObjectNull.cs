/*
 * Sets NullCount from the header passed in, and reads a byte or an Int32 count only when the
 * header calls for one.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization.Internal {
    [ExcludeFromCodeCoverage]
    internal sealed class ObjectNull {
        public int NullCount { get; private set; }

        public void Read(BinaryParser input, BinaryHeader binaryHeader) {
            // Any other header reads nothing and leaves NullCount at 0 on a new instance.
            switch (binaryHeader) {
                case BinaryHeader.ObjectNull:
                    this.NullCount = 1;
                    break;

                case BinaryHeader.ObjectNullMultiple256:
                    this.NullCount = input.ReadByte();
                    break;

                case BinaryHeader.ObjectNullMultiple:
                    this.NullCount = input.ReadInt32();
                    break;
            }
        }
    }
}
