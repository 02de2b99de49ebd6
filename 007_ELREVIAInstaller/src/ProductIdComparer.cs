/*
 * Compares and equates full product ids by key first, through ProductKeyComparer, and then by
 * version, through ProductVersionComparer, exposing one shared Instance. Null sorts before any id,
 * and two nulls are equal.
 */
using ELREVIA.Installer.Customization;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ELREVIA.Installer
{
    public sealed class ProductIdComparer : IEqualityComparer<IProductId>, IComparer<IProductId>
    {
        public static ProductIdComparer Instance { get; } = new ProductIdComparer();
        

        [ExcludeFromCodeCoverage]
        public int Compare([AllowNull] IProductId x, [AllowNull] IProductId y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            // Between two ids that differ only in Bit and version, the lower Bit sorts first
            // whatever the versions are.
            int c = ProductKeyComparer.Instance.Compare(x, y);
            if (c != 0) return c;
            return ProductVersionComparer.Instance.Compare(x, y);
        }

        public bool Equals([AllowNull] IProductId x, [AllowNull] IProductId y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if ((x is null) || (y is null))
                return false;
            return ProductKeyComparer.Instance.Equals(x, y) && ProductVersionComparer.Instance.Equals(x, y);
        }

        public int GetHashCode([DisallowNull] IProductId obj)
        {
            // Hashes the same fields that both Equals calls compare, so equal ids hash equally.
            return System.HashCode.Combine(ProductKeyComparer.Instance.GetHashCode(obj), ProductVersionComparer.Instance.GetHashCode(obj));
        }
    }
}
