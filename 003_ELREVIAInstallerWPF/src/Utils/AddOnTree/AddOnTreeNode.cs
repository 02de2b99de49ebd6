/*
 * Tree node view model for selectable add-on packages with tri-state check boxes. Setting
 * IsChecked to true or false pushes the value down to the node's enabled children, then asks the
 * parent to recompute its own state from its enabled children, so a change ripples down and then
 * back up. Assigning Children also builds a new sorted ListCollectionView over that collection,
 * ordered by AddOnTreeNodeComparer. A node counts as enabled only while it has no warning.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Utils.AddOnTree;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace ELREVIA.Installer.WPF.Utils.AddOnTree;

public sealed class AddOnTreeNode : ViewModelBase
{
    /// <summary>
    /// Starts unchecked; null stands for a mix of checked and unchecked enabled children.
    /// </summary>
    private bool? _isChecked = false;

    private ObservableCollection<AddOnTreeNode>? _children;

    private ListCollectionView? _childrenViewSource;

    public AddOnTreeNode(PackageKey key)
    {
        Key = key;
    }

    public PackageKey Key { get; }

    public SemanticVersion? Version { get; init; }

    public string? Name { get; set; }

    public AddOnTreeNode? Parent { get; set; }

    public ListCollectionView? ChildrenViewSource
    {
        get
        {
            return _childrenViewSource;
        }
        set { SetProperty(ref _childrenViewSource, value); }
    }

    public ObservableCollection<AddOnTreeNode>? Children
    {
        get { return _children; }
        set
        {
            SetProperty(ref _children, value);
            // A new view is built on every assignment and wraps the collection just stored, sorted
            // by key, then by version from highest to lowest, then by name.
            ChildrenViewSource = new ListCollectionView(Children) { CustomSort = AddOnTreeNodeComparer.Instance };
        }
    }

    /// <summary>
    /// SetTags clears and refills this collection in place, so it must be assigned before SetTags
    /// is called.
    /// </summary>
    public ObservableCollection<string> Tags { get; set; } = null!;

    public bool IsEnabled => !HasWarning;

    public bool HasWarning { get; set; }

    public string? Warning { get; init; }

    public bool VersionIsFromConfig { get; init; }

    /// <summary>
    /// With children, the result is true only when no child took its version from config. For
    /// example, two children with one VersionIsFromConfig gives false. A leaf returns the inverse
    /// of its own flag.
    /// </summary>
    public bool VersionIsFromServer
    {
        get
        {
            if (Children is not null && Children.Any())
            {
                return !Children.Any(x => x.VersionIsFromConfig);
            }

            return !VersionIsFromConfig;
        }
    }

    public PackageInfo? PackageInfo { get; init; }

    public SolidColorBrush Foreground { get; set; }

    public SolidColorBrush Background { get; set; }

    public bool IsBold { get; set; }

    public bool? IsChecked
    {
        get { return _isChecked ; }
        set { SetIsChecked(value); }
    }

    public void SetTags(ICollection<string> tags)
    {
        // Refilling the same instance keeps bound views attached, and they receive Clear and Add
        // notifications.
        Tags.Clear();
        foreach (var tag in tags)
        {
            Tags.Add(tag);
        }
    }


    private void SetIsChecked(bool? value)
    {
        // This equality guard ends the recursion when a recomputed parent already holds the
        // resulting value.
        if (_isChecked != value)
        {
            _isChecked = value;

            OnPropertyChanged(nameof(IsChecked));

            // Null is neither pushed to children nor reported to the parent.
            if (_isChecked.HasValue)
            {
                if (Children is not null)
                {
                    // The filter tests each child's IsEnabled, so only enabled children follow
                    // and children with warnings keep their state.
                    foreach (var child in Children.Where(c => c.IsEnabled))
                    {
                        // Each child calls back into this node's UpdateCheckState. This node may
                        // therefore pass through null until the last enabled child catches up,
                        // while the loop keeps using the captured value.
                        child.IsChecked = value;
                    }
                }

                Parent?.UpdateCheckState();
            }
        }
    }

    private void UpdateCheckState()
    {
        // Only enabled children count. When there are none, All on the empty set makes this branch
        // true. Enabled children {true, false} match neither branch and give null.
        if (Children.Where(c => c.IsEnabled).All(c => c.IsChecked == true))
        {
            IsChecked = true;
        }
        else if (Children.Where(c => c.IsEnabled).All(c => c.IsChecked == false))
        {
            IsChecked = false;
        }
        else 
        { 
            IsChecked = null; 
        }
    }
}
