using System;
using System.IO;
using ValreFen.Utilities.Components.Serialization.Internal;

namespace ValreFen.Utilities.BinaryArchive
{
    /// <summary>
    /// Reads auxiliary streams of a project archive, which are written in the binary formatter's format.
    /// </summary>
    public class BinaryArchiveReader
    {
        /// <summary>
        /// Returns the storage profile ("profile7") the project was saved with; the stream holds a single string.
        /// </summary>
        public string GetProfile7(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            return new BinaryParser(stream).Deserialize().Value as string;
        }
    }
}
