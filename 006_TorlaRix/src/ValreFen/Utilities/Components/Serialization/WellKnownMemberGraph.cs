/*
 * Read-only descriptions of a type: its name, whether it is assignable to ISerializable, and its
 * members as name and type-name pairs. The constructors set every value once, and only getters
 * expose them.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValreFen.Utilities.Components.Serialization
{
    [ExcludeFromCodeCoverage]
    public class WellKnownType
    {
        public string Type { get; }
        public bool IsAssignableToISerializable { get; }
        public WellKnownMember[] Members { get; }

        public WellKnownType(string type, bool isAssignableToISerializable, WellKnownMember[] members)
        {
            Type = type;
            IsAssignableToISerializable = isAssignableToISerializable;
            Members = members;
        }
    }

    [ExcludeFromCodeCoverage]
    public class WellKnownMember
    {
        public string Name { get; }
        public string Type { get; }

        public WellKnownMember(string name, string type)
        {
            Name = name;
            Type = type;
        }
    }
}
