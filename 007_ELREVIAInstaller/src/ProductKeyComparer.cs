/*
 * Orders and equates product keys by ProductType, CustomizationKey, Generation and Bit, in that
 * order, through a shared Instance that ProductIdComparer delegates to. ProductName, KeyString and
 * IsModular take no part in comparison, equality or hashing.
 */
using ELREVIA.Installer.Customization;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ELREVIA.Installer
{
    public sealed class ProductKeyComparer : IEqualityComparer<IProductKey>, IComparer<IProductKey>
    {
        public static ProductKeyComparer Instance { get; } = new ProductKeyComparer();
        

        public int Compare([AllowNull] IProductKey x, [AllowNull] IProductKey y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            // Compare uses case-sensitive invariant-culture string comparison, while Equals uses
            // ordinal ==; string.Compare sorts a null ProductType first.
            int c = string.Compare(x.ProductType, y.ProductType, false, CultureInfo.InvariantCulture);
            if (c != 0) return c;
            c = string.Compare(x.CustomizationKey, y.CustomizationKey, false, CultureInfo.InvariantCulture);
            // A null customization key is forced after any named one, reversing string.Compare:
            // for x "A" and y null, c is positive, and the method returns -1, so "A" sorts first.
            if (c != 0)
            {
                if (x.CustomizationKey == null)
                    return 1;
                if (y.CustomizationKey == null)
                    return -1;
                return c;
            }
            c = x.Generation.CompareTo(y.Generation);
            if (c != 0) return c;
            return x.Bit.CompareTo(y.Bit);
        }

        public bool Equals([AllowNull] IProductKey x, [AllowNull] IProductKey y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if ((x is null) || (y is null))
                return false;
            return x.ProductType == y.ProductType && x.CustomizationKey == y.CustomizationKey && x.Generation == y.Generation && x.Bit == y.Bit;
        }

        public int GetHashCode([DisallowNull] IProductKey obj)
        {
            return System.HashCode.Combine(obj.ProductType, obj.CustomizationKey, obj.Generation, obj.Bit);
        }
    }
}
