/*
 * Orders add-on nodes for the tree's sorted child views: nulls first, then by package key, then by
 * version from highest to lowest, then by ordinal name. The non-generic overload is the one
 * ListCollectionView.CustomSort calls.
 */
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ELREVIA.Installer.WPF.Utils.AddOnTree;

public class AddOnTreeNodeComparer : IComparer<AddOnTreeNode>, IComparer
{
    public static AddOnTreeNodeComparer Instance { get; } = new AddOnTreeNodeComparer();

    private AddOnTreeNodeComparer()
    {
    }

    public int Compare(AddOnTreeNode? x, AddOnTreeNode? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (y is null) return 1;
        if (x is null) return -1;

        var result = PackageHandler.Bare.KeyComparer.Compare(x.Key, y.Key);
        if (result != 0)
        {
            return result;
        }

        // The arguments are swapped so that 2.0 sorts before 1.5 under the same key.
        result = SemanticVersionComparer.Instance.Compare(y.Version, x.Version);
        if (result != 0)
        {
            return result;
        }

        result = string.Compare(x.Name, y.Name, StringComparison.Ordinal);
        if (result != 0)
        {
            return result;
        }

        return 0;
    }

    public int Compare(object? x, object? y)
    {
        // A non-null argument that is not a node throws InvalidCastException.
        return Compare((AddOnTreeNode?) x, (AddOnTreeNode?) y);
    }
}
