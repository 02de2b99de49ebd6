/*
 * Compares and equates product versions by their Version value only, through a shared Instance;
 * VersionAnnotation and VersionString are ignored, so versions differing only in annotation are
 * equal.
 */
using ELREVIA.Installer.Customization;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ELREVIA.Installer
{
    public sealed class ProductVersionComparer : IEqualityComparer<IProductVersion>, IComparer<IProductVersion>
    {
        public static ProductVersionComparer Instance { get; } = new ProductVersionComparer();

        public int Compare([AllowNull] IProductVersion x, [AllowNull] IProductVersion y)
        {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;

            // System.Version treats an unset component as lower than zero, so 3.5 sorts before
            // 3.5.0, and the two are neither equal nor hashed alike.
            return x.Version.CompareTo(y.Version);
        }

        public bool Equals([AllowNull] IProductVersion x, [AllowNull] IProductVersion y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if(x == null || y == null)
                return false;
            return x.Version == y.Version;
        }

        public int GetHashCode([DisallowNull] IProductVersion obj)
        {
            return obj.Version.GetHashCode();
        }
    }
}
