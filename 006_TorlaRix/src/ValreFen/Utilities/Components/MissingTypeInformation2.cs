using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using ValreFen.Utilities.Components.Serialization.Internal;

namespace ValreFen.Utilities.Components
{
    /// <summary>
    /// A type that a project uses but the installation that saved it did not have.
    /// </summary>
    [Serializable]
    public class MissingTypeInformation2
    {
        public Guid MissingTypeGuid { get; set; }
        public Version PlugInVersion { get; set; }
        public string OwningPackageName { get; set; }
        public Guid OwningPackageId { get; set; }
        public Version OwningPackageVersion { get; set; }
    }

    /// <summary>
    /// Reads the project's "missingtypeinformation" auxiliary stream: a list (or array) of missing-type objects in
    /// the binary formatter's format, whose members are matched to <see cref="MissingTypeInformation2"/> by name.
    /// </summary>
    internal sealed class MissingTypeInformation2ListFormatter : IFormatter
    {
        public SerializationBinder Binder { get; set; }

        public StreamingContext Context { get; set; }

        public ISurrogateSelector SurrogateSelector { get; set; }

        /// <summary>
        /// Returns an <see cref="IList{T}"/> of <see cref="MissingTypeInformation2"/>.
        /// </summary>
        public object Deserialize(Stream serializationStream)
        {
            var root = new BinaryParser(serializationStream).Deserialize();
            // A List<T> holds its elements in the first _size entries of _items.
            var items = root.ObjectArray ?? root.Object["_items"].ObjectArray;
            var count = root.ObjectArray?.Length ?? (int)root.Object["_size"].Value;

            var builder = new DeserializedObjectBuilder(DeserializedObjectBuilder.FrameworkType);
            var result = new List<MissingTypeInformation2>(count);
            for (var i = 0; i < count; i++)
            {
                var info = new MissingTypeInformation2();
                builder.Populate(info, items[i].Object);
                result.Add(info);
            }
            return result;
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            throw new NotSupportedException();
        }
    }
}
