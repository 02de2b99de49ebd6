/*
 * Identifies a product line; ProductKeyComparer uses only ProductType, CustomizationKey,
 * Generation and Bit, ignoring the other members.
 */
using System;

namespace ELREVIA.Installer
{
    public interface IProductKey : IComparable<IProductKey>, IEquatable<IProductKey>
    {
        string? ProductType { get; }

        string? CustomizationKey { get; }

        int Bit { get; }

        Version Generation { get; }

        string KeyString { get; }

        string? ProductName { get; }

        bool IsModular { get; }
    }
}
