/*
 * Combines IProductKey and IProductVersion, comparable and equatable as either part or as a whole,
 * and formats itself through ProductIdString; IProductId2 adds IsEssentialsOnly.
 */
using System;

namespace ELREVIA.Installer
{
    public interface IProductId : IProductKey, IComparable<IProductKey>, IEquatable<IProductKey>, IProductVersion, IComparable<IProductVersion>, IEquatable<IProductVersion>, IComparable<IProductId>, IEquatable<IProductId>
    {
        string ProductIdString();
    }

    public interface IProductId2 : IProductId, IProductKey
    {
        bool IsEssentialsOnly { get; }
    }
}
