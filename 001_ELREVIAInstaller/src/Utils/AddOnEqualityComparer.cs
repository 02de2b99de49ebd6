/*
 * Treats two add-ons as equal when their packages are equal under the shared artifact comparer and
 * their names are equal.
 */
using ELREVIA.Installer.Models;
using System.Collections.Generic;

namespace ELREVIA.Installer.Utils
{
    internal class AddOnEqualityComparer : EqualityComparer<AddOn>
    {
        public override bool Equals(AddOn x, AddOn y)
        {
            if (x == null) return y == null;
            if (y == null) return false;
            if (!PackageExtensions.EqualityComparer.Equals(x.Package, y.Package)) return false;
            return x.Name.Equals(y.Name);
        }

        public override int GetHashCode(AddOn obj)
        {
            if (obj == null) return 0;
            // XORs the key hash, the version hash and the name hash. A null add-on hashes to 0,
            // matching the null handling in Equals.
            return PackageExtensions.KeyEqualityComparer.GetHashCode(obj.Package.Key) ^ PackageExtensions.VersionEqualityComparer.GetHashCode(obj.Package.Version) ^ obj.Name.GetHashCode();
        }
    }
}
