using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using ELREVIA.ComponentModel.Components.Internal;
using ValreFen.Utilities.Components.Serialization.Internal;

namespace TorlaRix.Components.Internal
{
    /// <summary>
    /// Reads legacy binary (.profile) profiles, written by the binary formatter, without the binary formatter.
    /// </summary>
    internal sealed class BinaryProfileFormatter : IFormatter
    {
        /// <summary>
        /// The reader keeps no assembly names, so every profile type is bound by its name alone, the way the
        /// legacy binder binds the types of the former "Core" assemblies.
        /// </summary>
        private const string LEGACY_ASSEMBLY_NAME = "Core";

        public SerializationBinder Binder { get; set; } = new LegacyELREVIASerializationBinder(
            typeof(Profile), typeof(GuidToVersionConstraintDictionary), typeof(GuidToBoolDictionary),
            typeof(GuidToProfileExtensionListDictionary), typeof(NewestVersionConstraint), typeof(ExactVersionConstraint),
            typeof(VersionConstraint), typeof(MissingVersionConstraintException), typeof(NewestBeforeVersionConstraint),
            typeof(NewestBetweenVersionConstraint), typeof(OldestAfterVersionConstraint), typeof(OldestBetweenVersionConstraint),
            typeof(OldestVersionConstraint), typeof(ProfileExtensionList), typeof(ProfileExtension), typeof(DictionaryBase));

        public StreamingContext Context { get; set; }

        public ISurrogateSelector SurrogateSelector { get; set; }

        /// <summary>
        /// Returns the object graph of the stream (a <see cref="Profile"/> for a profile file).
        /// </summary>
        public object Deserialize(Stream serializationStream)
        {
            var graph = new BinaryParser(serializationStream).Deserialize();
            return new DeserializedObjectBuilder(BindToType).Build(graph);
        }

        public void Serialize(Stream serializationStream, object graph)
        {
            throw new NotSupportedException();
        }

        private Type BindToType(string typeName)
        {
            return DeserializedObjectBuilder.FrameworkType(typeName) ?? Binder.BindToType(LEGACY_ASSEMBLY_NAME, typeName);
        }
    }
}
