using System.Windows.Media;
using ELREVIA.Installer.WPF.Interfaces.AddOnTree;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree.SimpleAddOnTree;

/// <summary>
/// An add-on version in a comparison tree, or a parent grouping several versions of one key.
/// </summary>
public class AddOnTreeItem : ITreeViewItem
{
    public AddOnTreeItem(PackageKey key, SemanticVersion version, string name)
    {
        Key = key;
        Version = version;
        Name = name;
    }

    public PackageKey Key { get; }

    public SemanticVersion Version { get; }

    public string Name { get; }

    public List<ITreeViewItem> Children { get; init; } = [];

    public Brush ForegroundColor { get; init; } = Brushes.Black;
}

/// <summary>
/// An empty row standing for a version only the other tree has, so both trees line up.
/// </summary>
public sealed class DummyItem : AddOnTreeItem
{
    public DummyItem(PackageKey key, SemanticVersion version, int level)
        : base(key, version, string.Empty)
    {
        Level = level;
    }

    public int Level { get; }
}

/// <summary>
/// Orders the entries of one key by version, then by name.
/// </summary>
public sealed class AddOnTreeViewItemComparer : IComparer<ITreeViewItem>
{
    public int Compare(ITreeViewItem x, ITreeViewItem y)
    {
        if (ReferenceEquals(x, y))
        {
            return 0;
        }

        if (x is null || y is null)
        {
            return x is null ? -1 : 1;
        }

        var byVersion = Comparer<SemanticVersion>.Default.Compare(x.Version, y.Version);
        return byVersion != 0 ? byVersion : string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
    }
}
