/*
 * Describes one node of a tree: a package key, a semantic version, a display name and a brush for
 * its text. Its Children list holds the next level of nodes of the same type.
 */
using System.Collections.Generic;
using System.Windows.Media;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.Interfaces.AddOnTree
{
    public interface ITreeViewItem
    {
        PackageKey Key { get; }

        SemanticVersion Version { get; }

        string Name { get; }

        List<ITreeViewItem> Children { get; }

        Brush ForegroundColor { get; }
    }
}
