/*
 * A WPF view model that holds a two-level tree of add-on packages: a top-level node per package
 * key and, when a key has several versions, a version-less group node whose children are the
 * versions. One of three builders fills the tree: an add-on list with colours, repository browse
 * data, or an installation config merged with server packages. Each builder replaces AddOns, whose
 * setter rebuilds the filtered and sorted view. Every node comes from CreateAddOnNode, which
 * subscribes OnNodePropertyChanged, so check changes update the tri-state SelectAll and raise
 * AddOnCheckedUpdated. Add and Remove reshape the tree at runtime, wrapping a single-version node
 * in a group node and unwrapping it again.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.Utils.AddOnTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree;

public partial class AddOnTreeViewModel : ViewModelBase
{
    /// <summary>
    /// Status passed with AddOnCheckedUpdated, worked out in OnNodePropertyChanged from the node's
    /// IsChecked value and whether it has children.
    /// </summary>
    public enum AddOnTreeNodeStatus { Checked, Unchecked }

    public delegate void AddOnCheckedUpdatedHandler(object sender, AddOnTreeNode node, AddOnTreeNodeStatus status);
    public delegate void AddOnRemovedHandler(object sender, AddOnTreeNode node);
    public delegate void AddOnAddedHandler(object sender, AddOnTreeNode node);
    public delegate void SortingChangedHandler(object sender, Sorting sortDirection);


    /// <summary>
    /// Raised for every property change of any node created by CreateAddOnNode, not only for check
    /// changes.
    /// </summary>
    public event AddOnCheckedUpdatedHandler? AddOnCheckedUpdated;
    public event AddOnRemovedHandler? AddOnRemoved;
    public event AddOnAddedHandler? AddOnAdded;
    public event SortingChangedHandler? SortingChanged;
    public event EventHandler<double>? TreeViewScrolled;
    /// <summary>
    /// The builders replace this collection as a whole, always through the AddOns setter, so the
    /// view gets rebuilt each time.
    /// </summary>
    private ObservableCollection<AddOnTreeNode> _addOns = new();

    /// <summary>
    /// The default collection view of the current AddOns instance. Its reference changes whenever
    /// AddOns is replaced.
    /// </summary>
    private ListCollectionView _addOnsView;

    public ListCollectionView AddOnsView
    {
        get => _addOnsView;
        set => SetProperty(ref _addOnsView, value);
    }
    /// <summary>
    /// Optional custom sort. When it is null, the view is ordered only by what the Sort command
    /// adds.
    /// </summary>
    private readonly IComparer _comparer;
    private readonly AddOnTreeSelectParameter _addOnTreeSelectParameter;

    public ObservableCollection<AddOnTreeNode> AddOns
    {
        get => _addOns;
        set
        {
            SetProperty(ref _addOns, value);

            // GetDefaultView returns a view tied to one collection instance. A new collection
            // therefore needs a new view, and filter, sort and live shaping are set up again here.
            // For an ObservableCollection the default view is a ListCollectionView, so the cast
            // succeeds.
            AddOnsView = CollectionViewSource.GetDefaultView(AddOns) as ListCollectionView;

            AddOnsView!.Filter = FilterMethod;

            if (_comparer != null)
            {
                AddOnsView.CustomSort = _comparer;
            }

            // Live shaping re-evaluates an item's position and visibility when its Name changes,
            // with no Refresh. Tag and keyword changes are not tracked this way and rely on Filter
            // or OnSearchKeywordChanged calling Refresh.
            var liveShapingAddOns = AddOnsView as ICollectionViewLiveShaping;

            // Views that cannot change live filtering keep only the filter and custom sort set
            // above.
            if (liveShapingAddOns?.CanChangeLiveFiltering != true) return;

            liveShapingAddOns.IsLiveFiltering = true;
            liveShapingAddOns.IsLiveSorting = true;
            liveShapingAddOns.LiveSortingProperties.Add("Name");
            liveShapingAddOns.LiveFilteringProperties.Add("Name");
        }
    }

    /// <summary>
    /// Each read creates a new command. It forwards the tuple's ScrollViewer as the sender and its
    /// double as the event argument.
    /// </summary>
    public RelayCommand<(ScrollViewer, double)> TreeViewScrolledCommand => new(r => TreeViewScrolled?.Invoke(r.Item1, r.Item2));

    /// <summary>
    /// Tag filter models built by SetFilterTag. FilterMethod reads their Exclusive and Excluded
    /// flags.
    /// </summary>
    public ObservableCollection<PackageTagModel> PackageTags { get; set; } = new();
    /// <summary>
    /// Opening or closing the tag popup re-notifies PackageTags and, through
    /// OnIsTagPopupOpenChanged, collects tags again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackageTags))]
    private bool _isTagPopupOpen;

    /// <summary>
    /// Opening the selection popup re-notifies SelectAll so the popup shows the current tri-state
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectAll))]
    private bool _isSelectionPopupOpen;

    [ObservableProperty]
    private bool _isFilterVisible;

    [ObservableProperty]
    private bool _isSortVisible;

    /// <summary>
    /// Tri-state summary of the enabled top-level nodes: true when all are checked, false when none
    /// are, null when mixed. Setting true or false pushes the value to the nodes in
    /// OnSelectAllChanged.
    /// </summary>
    [ObservableProperty]
    private bool? _selectAll = false;

    /// <summary>
    /// The select options shown depend on whether a search is active, so their visibility
    /// properties are re-notified. A change also refreshes the view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSelectAllVisible))]
    [NotifyPropertyChangedFor(nameof(IsSelectVisible))]
    [NotifyPropertyChangedFor(nameof(IsSelectFromConfigurationVisible))]
    private string _searchKeyword;

    [ObservableProperty]
    private bool _allExpanded;

    [ObservableProperty]
    private bool _isCheckboxVisible = true;

    [ObservableProperty]
    private bool _finishedLoading;

    [ObservableProperty]
    private bool _allowCollapse = true;

    [ObservableProperty]
    private bool _isSearchVisible;

    [ObservableProperty]
    private bool _isServerIconVisible = true;

    [ObservableProperty]
    private bool _isRemoveButtonVisible;

    public bool IsSelectVisible => IsSelectAllVisible || IsUnselectAllVisible || IsSelectFromConfigurationVisible;

    /// <summary>
    /// Select All is offered when the parameter allows it, and always while a search keyword is
    /// set.
    /// </summary>
    public bool IsSelectAllVisible => _addOnTreeSelectParameter.SelectAll || !string.IsNullOrEmpty(SearchKeyword);

    /// <summary>
    /// Shown only when the parameter allows it and at least one top-level or child node is checked.
    /// A null (partial) IsChecked does not count.
    /// </summary>
    public bool IsUnselectAllVisible => _addOnTreeSelectParameter.UnselectAll ?
        AddOns.Concat(AddOns.SelectMany(x => x.Children)).Any(x => x.IsChecked.HasValue && x.IsChecked.Value) : false;

    /// <summary>
    /// Selection from configuration is hidden while a search is active, because it ignores the
    /// filter and works on the whole tree.
    /// </summary>
    public bool IsSelectFromConfigurationVisible => _addOnTreeSelectParameter.SelectFromConfiguration && string.IsNullOrEmpty(SearchKeyword);

    private readonly bool _requires64Bit;
    private readonly ISettingsProvider _settingsProvider;

    /// <summary>
    /// Builds the view over the initial empty collection with the same setup the AddOns setter
    /// uses, because the field initializer skips that setter.
    /// </summary>
    public AddOnTreeViewModel(bool requires64Bit, AddOnTreeSelectParameter addOnTreeSelectParameter, ISettingsProvider settingsProvider, bool isFilterVisible = false, bool isSortVisible = false, bool isSearchVisible = false, IComparer comparer = null)
    {
        _requires64Bit = requires64Bit;
        IsFilterVisible = isFilterVisible;
        IsSortVisible = isSortVisible;
        _addOnTreeSelectParameter = addOnTreeSelectParameter;
        IsSearchVisible = isSearchVisible;
        _comparer = comparer;
        _settingsProvider = settingsProvider;

        AddOnsView = CollectionViewSource.GetDefaultView(AddOns) as ListCollectionView;
        if (_comparer != null)
        {
            AddOnsView.CustomSort = _comparer;
        }
        AddOnsView.Filter = FilterMethod;
        var liveShapingActions = AddOnsView as ICollectionViewLiveShaping;
        if (liveShapingActions?.CanChangeLiveFiltering == true)
        {
            liveShapingActions.IsLiveFiltering = true;
            liveShapingActions.IsLiveSorting = true;
            liveShapingActions.LiveSortingProperties.Add("Name");
            liveShapingActions.LiveFilteringProperties.Add("Name");
        }
    }

    /// <summary>
    /// Re-runs FilterMethod over all top-level items and re-notifies PackageTags so bound tag
    /// controls update.
    /// </summary>
    [RelayCommand]
    private void Filter()
    {
        AddOnsView.Refresh();
        OnPropertyChanged(nameof(PackageTags));
    }

    /// <summary>
    /// Existing sort descriptions are cleared first, so only one Name sort is in effect at a time.
    /// Any other Sorting value leaves no description and raises no event.
    /// </summary>
    [RelayCommand]
    private void Sort(Sorting sort)
    {
        AddOnsView.SortDescriptions.Clear();

        switch (sort)
        {
            case Sorting.Ascending:
                AddOnsView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                SortingChanged?.Invoke(this, Sorting.Ascending);
                break;
            case Sorting.Descending:
                AddOnsView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Descending));
                SortingChanged?.Invoke(this, Sorting.Descending);
                break;
        }
    }

    [RelayCommand]
    private void AddOnSelection(AddOnSelectionType selectionType)
    {
        switch (selectionType)
        {
            case AddOnSelectionType.SelectAll:
                SelectAllAddOns(onlyNewest: false);
                break;

            case AddOnSelectionType.SelectAllNewest:
                SelectAllAddOns(onlyNewest: true);
                break;

            // Only enabled top-level nodes are unchecked directly here.
            case AddOnSelectionType.SelectNone:
                {
                    foreach (var node in AddOns.Where(a => a.IsEnabled))
                    {
                        node.IsChecked = false;
                    }
                }
                break;
            case AddOnSelectionType.SelectFromConfig:
                SelectConfigurationFile();
                break;
        }
        return;
    }

    /// <summary>
    /// Checked top-level nodes count only when they have a Version, which excludes version-less
    /// group nodes. Checked children of any group are added. For example, a group X with children
    /// 1.0 (checked) and 2.0 returns just X 1.0.
    /// </summary>
    public List<AddOnTreeNode> GetSelectedNodes()
    {
        var addOnNodes = AddOns.Where(x => x.IsChecked.GetValueOrDefault() && x.Version != null);
        var addOnChildren = AddOns.SelectMany(x => x.Children).Where(x => x.IsChecked.GetValueOrDefault());

        return addOnNodes.Concat(addOnChildren).ToList();
    }

    #region private methods

    /// <summary>
    /// Handler attached to every node in CreateAddOnNode, children included. SelectAll is
    /// recomputed only from enabled top-level nodes. Example: three enabled nodes, two checked and
    /// one unchecked, give null. With no enabled nodes, All is true, so SelectAll becomes true.
    /// </summary>
    private void OnNodePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AddOnTreeNode.IsChecked))
        {
            if (AddOns.Where(a => a.IsEnabled).All(a => a.IsChecked.HasValue && a.IsChecked.Value))
            {
                SelectAll = true;
            }
            else if (AddOns.Where(a => a.IsEnabled).All(a => a.IsChecked.HasValue && !a.IsChecked.Value))
            {
                SelectAll = false;
            }
            else
            {
                SelectAll = null;
            }
        }

        // ?? binds tighter than ?:, so this reads (IsChecked ?? Children.Any()) ? Checked :
        // Unchecked. A null IsChecked counts as Checked for a group with children and as Unchecked
        // for a node without them.
        AddOnTreeNodeStatus newStatus = (sender as AddOnTreeNode).IsChecked ?? (sender as AddOnTreeNode).Children.Any() ? AddOnTreeNodeStatus.Checked : AddOnTreeNodeStatus.Unchecked;
        // Both visibility properties depend on check state, so they are re-notified after any node
        // change.
        OnPropertyChanged(nameof(IsUnselectAllVisible));
        OnPropertyChanged(nameof(IsSelectVisible));
        AddOnCheckedUpdated?.Invoke(this, sender as AddOnTreeNode, newStatus);
    }

    /// <summary>
    /// A top-level item passes only if it has every exclusive tag, none of the excluded tags, and a
    /// name containing the search keyword, ignoring case. Example: exclusive {A, B} and node tags
    /// {A} hide the node. Group nodes carry the union of their children's tags, so a group is
    /// matched on those tags.
    /// </summary>
    private bool FilterMethod(object o)
    {
        if (o is not AddOnTreeNode addOn)
            return false;

        bool result = true;
        //filter exclusive tags
        var exclusiveTags = PackageTags.Where(y => y.Exclusive).Select(y => y.Tag).ToList();

        if (exclusiveTags.Count > 0)
        {
            // A node with null Tags fails whenever any exclusive tag is set.
            result = exclusiveTags.TrueForAll((exclusiveTag) => addOn.Tags?.Contains(exclusiveTag) ?? false);
            if (!result) return result;
        }

        //filter excluded tags
        var excludedTags = PackageTags.Where(y => y.Excluded).Select(y => y.Tag).ToList();

        // A node with null Tags is never hidden by excluded tags.
        if (addOn?.Tags?.Any(y => excludedTags.Contains(y)) ?? false)
        {
            return false;
        }

        //filter search term
        if (!string.IsNullOrWhiteSpace(SearchKeyword))
        {
            result = addOn?.Name?.Contains(SearchKeyword, StringComparison.InvariantCultureIgnoreCase) ?? false;
            if (!result) return result;
        }
        return true;
    }

    /// <summary>
    /// For each requested add-on, the first top-level node with the same key and version is
    /// checked. If there is none, the first matching child in any group is checked. Requests with
    /// no matching node are skipped.
    /// </summary>
    public void SelectAddOns(List<AddOn> toSelectAddOns)
    {
        foreach (var node in toSelectAddOns.Select(toSelectAddOn => AddOns.FirstOrDefault(a => a.Key.PackageKeyEquals(toSelectAddOn.Package.Key) && a.Version.PackageVersionEquals(toSelectAddOn.Package.Version)) ??
                                                                    AddOns.SelectMany(a => a.Children).FirstOrDefault(c => c.Key.PackageKeyEquals(toSelectAddOn.Package.Key) && c.Version.PackageVersionEquals(toSelectAddOn.Package.Version))).Where(addOn => addOn is not null))
        {
            node!.IsChecked = true;
        }
        return;
    }

    /// <summary>
    /// Tries an exact top-level match first. Failing that, it looks in the first top-level node
    /// with the same key for a child of that version. It only unchecks and never removes nodes.
    /// </summary>
    public void UnselectAddOn(AddOnTreeNode node)
    {
        var parent = AddOns.FirstOrDefault(x => x.Version.PackageVersionEquals(node.Version) && x.Key.PackageKeyEquals(node.Key));
        if (parent is not null)
        {
            parent.IsChecked = false;
            return;
        }
        var parentByKey = AddOns.FirstOrDefault(x => x.Key.PackageKeyEquals(node.Key));
        if (parentByKey is not null && parentByKey.Children is not null)
        {
            var child = parentByKey.Children.FirstOrDefault(x => x.Version.PackageVersionEquals(node.Version));
            if (child is not null)
                child.IsChecked = false;
        }
    }

    /// <summary>
    /// A new node is built from the given one's data, so it has this view model's handler and is
    /// marked as from config; the passed instance is not inserted. Nodes without a version are
    /// ignored. Example: leaf X 1.0 exists and X 2.0 is added, so a new group X with children [1.0,
    /// 2.0] replaces the leaf.
    /// </summary>
    public void Add(AddOnTreeNode node)
    {
        if (node.Version is null)
        {
            return;
        }

        AddOnNodeParameter parameter = new AddOnNodeParameter() { PackageInfo = node.PackageInfo, Name = node.Name, Version = node.Version, DisplayVersion = true, IsVersionFromConfig = true, Tags = node.Tags?.ToList() };

        AddOnTreeNode addOnNode = CreateAddOnNode(parameter);
        // Only the first top-level node for the key is considered.
        var addOnParentNodes = AddOns.Where(x => x.Key.PackageKeyEquals(node.Key)).ToList();

        if (addOnParentNodes.Any())
        {
            // The same key and version is already a top-level leaf, so nothing is added.
            if (addOnParentNodes.First().Version.PackageVersionEquals(node.Version))
            {
                return;
            }
            else if (addOnParentNodes.First().Version is null && !addOnParentNodes.First().Children.Any(x => x.Version.PackageVersionEquals(node.Version)))
            {
                addOnNode.Parent = addOnParentNodes.First();
                addOnParentNodes.First().Children.Add(addOnNode);
                // The group's tags become the distinct union of its children's tags, so tag
                // filtering still matches the new version.
                addOnParentNodes.First().SetTags(addOnParentNodes.First().Children?.SelectMany(x => x.Tags?.ToList() ?? new List<string>()).Distinct().ToList() ?? new List<string>());
                AddOnAdded?.Invoke(this, addOnNode);
                return;
            }
            else if (addOnParentNodes.First().Version is null && addOnParentNodes.First().Children.Any(x => x.Version.PackageVersionEquals(node.Version)))
            {
                return;
            }

            // DisplayVersion false makes CreateAddOnNode store a null Version. A null Version
            // marks a group for Add, Remove and GetSelectedNodes.
            var newParentNode = CreateAddOnNode(new AddOnNodeParameter() { PackageInfo = addOnParentNodes.First().PackageInfo, Name = addOnParentNodes.First().Name, Version = null, DisplayVersion = false, });
            newParentNode.Children = new ObservableCollection<AddOnTreeNode> { addOnParentNodes.First(), addOnNode };
            newParentNode.Children.ToList().ForEach(x => x.Parent = newParentNode);
            newParentNode.SetTags(newParentNode.Children?.SelectMany(x => x.Tags?.ToList() ?? new List<string>()).Distinct().ToList() ?? new List<string>());
            // The old leaf becomes a child of the new group, so it is taken out of the top level
            // and the group is appended. Display order comes from the view's sort.
            AddOns.Remove(addOnParentNodes.First());
            AddOns.Add(newParentNode);
            AddOnAdded?.Invoke(this, addOnNode);
            return;
        }

        AddOns.Add(addOnNode);
        AddOnAdded?.Invoke(this, addOnNode);
    }


    /// <summary>
    /// Removes an exact top-level match if there is one. Otherwise it removes the matching version
    /// from the group with that key and recomputes the group's tags. Example: group X [1.0, 2.0]
    /// minus 2.0 leaves one child, so X 1.0 goes back to the top level in place of the group.
    /// </summary>
    [RelayCommand]
    public void Remove(AddOnTreeNode node)
    {
        AddOnTreeNode addOn = null;
        addOn = AddOns.FirstOrDefault(x => x.Key.PackageKeyEquals(node.Key) && x.Version.PackageVersionEquals(node.Version));
        if (addOn is not null)
        {
            AddOns.Remove(addOn);
            AddOnRemoved?.Invoke(this, addOn);
            return;
        }

        var parentNode = AddOns.FirstOrDefault(x => x.Key.PackageKeyEquals(node.Key));

        if (parentNode is not null)
        {
            addOn = parentNode.Children?.FirstOrDefault(x => x.Version.PackageVersionEquals(node.Version));

            if (addOn is not null)
            {
                parentNode.Children.Remove(addOn);
                parentNode.SetTags(parentNode.Children.SelectMany(x => x.Tags?.ToList() ?? new List<string>()).Distinct().ToList());
            }

            // This check runs whether or not a child was removed just above.
            if (parentNode.Children is not null && parentNode.Children.Count == 1)
            {
                AddOns.Remove(parentNode);
                AddOns.Add(parentNode.Children.First());
            }

            if (addOn is not null)
            {
                AddOnRemoved?.Invoke(this, addOn);
            }
        }
    }

    /// <summary>
    /// Add-ons are sorted by name and grouped by package key. A key with one version becomes a
    /// single top-level leaf. A key with more becomes a version-less parent whose children are its
    /// versions in ascending order. A colour from the dictionaries other than black also makes the
    /// node bold.
    /// </summary>
    public void CreateAddOnTreeFromList(List<AddOn> addOns, Dictionary<AddOn, SolidColorBrush> parentColors = null,
        Dictionary<AddOn, SolidColorBrush> childColors = null)
    {
        var treeItems = new ObservableCollection<AddOnTreeNode>();

        // generating parent node
        foreach (var item in addOns.OrderBy(x => x.Name).GroupBy(x => x.Package.Key))
        {
            var parentNode = CreateAddOnListParentNodes(item, out var continueLoop,
                out var addToNodes, out var versions, parentColors);

            // Both flags are true only for single-version groups: the leaf is added and child
            // creation is skipped. For multi-version groups both are false.
            if (addToNodes)
                treeItems.Add(parentNode);

            if (continueLoop)
                continue;

            // generating child nodes
            var children =
                CreateAddOnListChildNodes(item, versions, childColors);

            children.ForEach(x => x.Parent = parentNode);

            parentNode.Children = new ObservableCollection<AddOnTreeNode>(children);
            treeItems.Add(parentNode);
        }

        AddOns = new ObservableCollection<AddOnTreeNode>(treeItems);


        FinishedLoading = true;
    }

    /// <summary>
    /// Each version gets a light-grey child node. If the group's first add-on or this add-on has
    /// LocalKey -1, the child gets an empty name and no version. The colour lookup matches key and
    /// version. Example: a red entry gives a bold red child, and no entry gives black, not bold.
    /// </summary>
    private List<AddOnTreeNode> CreateAddOnListChildNodes(IGrouping<PackageKey, AddOn> item,
        IOrderedEnumerable<AddOn> versions, Dictionary<AddOn, SolidColorBrush>? childColors = null)
    {
        var childNodes = new List<AddOnTreeNode>();
        childNodes.AddRange(versions.Select(r =>
        {
            var bgrBrush = new SolidColorBrush(Colors.LightGray);

            var isBold = false;
            var hasName = item.FirstOrDefault()?.LocalKey != -1;

            // FirstOrDefault on a dictionary yields a default pair with a null Value when nothing
            // matches, so ?? falls back to black.
            var fgrBrush = (childColors?.FirstOrDefault(a => a.Key.Package.Key.Equals(r.Package.Key) && a.Key.Package.Version.Equals(r.Package.Version)).Value) ?? new SolidColorBrush(Colors.Black);
            if (fgrBrush.Color != Colors.Black)
            {
                isBold = true;
            }

            return CreateAddOnNode(new AddOnNodeParameter()
            {
                Name = (hasName && r.LocalKey != -1) ? r.Name : "",
                DisplayVersion = true,
                Version = (hasName && r.LocalKey != -1) ? r.Package.Version : null,
                IsVersionFromConfig = true,
                Foreground = fgrBrush,
                Background = bgrBrush,
                IsBold = isBold,
            });
        }));
        return childNodes;
    }

    /// <summary>
    /// Sorts the group's versions ascending and returns them through versions so the child builder
    /// reuses the order. The parent shows a version only when the group has one entry and its first
    /// add-on lacks LocalKey -1. Example: three versions give a parent with a null Version, so it
    /// is marked as a group.
    /// </summary>
    private AddOnTreeNode CreateAddOnListParentNodes(IGrouping<PackageKey, AddOn> item, out bool continueLoop,
        out bool addToNodes, out IOrderedEnumerable<AddOn> versions, Dictionary<AddOn, SolidColorBrush> parentColors = null)
    {
        continueLoop = false;
        addToNodes = false;

        var isBold = false;

        var singleton = false;
        var hasName = item.FirstOrDefault()?.LocalKey != -1;

        // Parent colours are matched by package key only, unlike the children, which also match
        // version.
        var fgrBrush = parentColors?.FirstOrDefault(r => r.Key.Package.Key.Equals(item.Key)).Value ?? new SolidColorBrush(Colors.Black);
        var bgrBrush = new SolidColorBrush(Colors.LightGray);

        if (fgrBrush.Color != Colors.Black)
        {
            isBold = true;
        }

        versions = item.OrderBy(r => r.Package.Version);

        if (versions.Count() == 1)
        {
            singleton = true;
        }

        var parentNode = CreateAddOnNode(new AddOnNodeParameter()
        {
            Name = hasName ? item.FirstOrDefault()?.Name : "",
            DisplayVersion = true,
            Version = (singleton && hasName) ? versions.FirstOrDefault()?.Package.Version : null,
            IsBold = isBold,
            Background = bgrBrush,
            Foreground = fgrBrush,
            IsVersionFromConfig = true,
            PackageInfo = new PackageInfo(item.FirstOrDefault())

        });

        if (singleton)
        {
            addToNodes = true;
            continueLoop = true;
        }

        return parentNode;
    }
    /// <summary>
    /// Builds one top-level node per package key and skips keys already present at either level.
    /// The node is named from the highest version's invariant localized name, or from the key's
    /// display id. With several versions it becomes a group, with children sorted newest first by
    /// the repository's version comparer. The result is sorted by name, then the tag filters are
    /// refreshed.
    /// </summary>
    public void CreateAddOnTreeFromBrowseList(
        List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, Deployment.Repository.Package.PackageBrowseData>> browseDataList)
    {
        var addOnItems = new ObservableCollection<AddOnTreeNode>();

        foreach (var browseData in browseDataList)
        {
            if (addOnItems.Any(n => n.Key.PackageKeyEquals(browseData.Key))
                || addOnItems.Any(n => n.Children.Any(c => c.Key.PackageKeyEquals(browseData.Key))))
            {
                continue;
            }

            var addOn = browseData.Collection.MaxBy(x => x.Version);
            var addOnParentNode = CreateAddOnNode(new AddOnNodeParameter()
            {
                Name = addOn.Name?.GetLocalized(CultureInfo.InvariantCulture) ?? addOn.Key.DisplayId(),
                DisplayVersion = browseData.Collection.Count <= 1,
                Version = addOn.Version,
                Tags = addOn.Tags,
                IsVersionFromConfig = false,
                PackageInfo = new PackageInfo(addOn)
            });

            var childNodes = new List<AddOnTreeNode>();

            if (browseData.Collection.Count > 1)
            {
                childNodes.AddRange(
                     browseData.Collection.Select(v => CreateAddOnNode(
                         new AddOnNodeParameter()
                         {
                             Name = v.Name?.GetLocalized(CultureInfo.InvariantCulture) ?? addOn.Key.DisplayId(),
                             DisplayVersion = true,
                             Version = v.Version,
                             IsVersionFromConfig = false,
                             Tags = v.Tags,
                             PackageInfo = new PackageInfo(v)
                         }))
                    .OrderByDescending(v => v.Version, Deployment.Repository.Package.PackageHandler.Bare.VersionComparer).ToList());

                childNodes.ForEach(v => v.Parent = addOnParentNode);
                // The children are sorted newest first, so the group is named after its newest
                // version.
                addOnParentNode.Name = childNodes.First().Name;
                addOnParentNode.SetTags(childNodes.SelectMany(v => v.Tags?.ToList() ?? new List<string>()).ToHashSet());
            }

            addOnParentNode.Children = new ObservableCollection<AddOnTreeNode>(childNodes);
            addOnItems.Add(addOnParentNode);
        }
        AddOns = new ObservableCollection<AddOnTreeNode>(addOnItems.OrderBy(n => n.Name));
        OnPropertyChanged(nameof(AddOns));
        FinishedLoading = true;
        // Runs after AddOns is replaced so the tags come from the new tree. It also refreshes the
        // view.
        SetFilterTag();
    }

    /// <summary>
    /// Merges config and server packages in a fixed order: server keys first, then config keys
    /// missing from the server, then config versions the server lacks for keys it has. Example:
    /// config X 1.0 and Z 3.0 with server X 2.0 gives group X [1.0, 2.0] and leaf Z 3.0.
    /// </summary>
    public void CreateAddOnTreeFromInstallationConfig(List<PackageInfo> addOnsFromConfig, List<PackageInfo> addOnsFromServer, bool areWarningsVisible)
    {
        var addOnItems = new ObservableCollection<AddOnTreeNode>();

        var addOnsPerKeyName = addOnsFromServer.GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.ToList());

        var missingArtifacts = GetMissingArtifacts(addOnsFromConfig, addOnsFromServer);

        var missingVersions = GetMissingVersions(addOnsFromConfig, addOnsFromServer);

        AddArtifactToTree(addOnsPerKeyName, addOnItems, areWarningsVisible, addOnsFromConfig);
        AddArtifactToTree(missingArtifacts, addOnItems, areWarningsVisible, addOnsFromConfig);
        AddMissingVersionToTree(missingVersions, addOnItems, areWarningsVisible);

        AddOns = new ObservableCollection<AddOnTreeNode>(addOnItems.OrderBy(n => n.Name));
        // Runs after AddOns is assigned because it iterates AddOns, checking every node whose
        // version came from the config.
        SelectConfigurationFile();
        OnPropertyChanged(nameof(AddOns));
        FinishedLoading = true;
        SetFilterTag();
    }

    #region AddOnTreeFromInstallationConfig

    public override void Cleanup()
    {
        // Clears the nodes before the base cleanup.
        AddOns?.Clear();
        base.Cleanup();
    }

    /// <summary>
    /// Adds one node per key not yet in the tree, built from the key's highest version, with
    /// children for every version when there are several. A node's IsVersionFromConfig is true only
    /// when the config lists that exact key and version, which SelectConfigurationFile later uses.
    /// </summary>
    private void AddArtifactToTree(Dictionary<PackageKey, List<PackageInfo>> artifacts, ObservableCollection<AddOnTreeNode> nodes, bool areWarningsVisible, List<PackageInfo> addOnsFromConfig)
    {
        foreach (var addOnPerKeyName in artifacts)
        {
            if(nodes.Any(n => n.Key.PackageKeyEquals(addOnPerKeyName.Key)) ||
                nodes.Any(n => n.Children.Any(c => c.Key.Equals(addOnPerKeyName.Key))))
            {
                continue;
            }

            var addOn = addOnPerKeyName.Value.MaxBy(x => x.Version);
            var addOnParentNode = CreateAddOnNode(new AddOnNodeParameter()
            {
                Name = addOn.Name,
                DisplayVersion = addOnPerKeyName.Value.Count <= 1,
                Version = addOn.Version,
                Tags = addOn.Tags,
                IsVersionFromConfig = addOnsFromConfig.Any(n => n.Key.PackageKeyEquals(addOnPerKeyName.Key) && n.Version.PackageVersionEquals(addOn.Version)),
                AreWarningsVisible = areWarningsVisible,
                PackageInfo = addOn
            });

            var childNodes = new List<AddOnTreeNode>();

            if (addOnPerKeyName.Value.Count > 1)
            {
                childNodes.AddRange(
                     addOnPerKeyName.Value.Select(v => CreateAddOnNode(
                         new AddOnNodeParameter()
                         {
                             Name = v.Name,
                             DisplayVersion = true,
                             Version = v.Version,
                             PackageInfo = v,
                             IsVersionFromConfig = addOnsFromConfig.Any(n => n.Key.PackageKeyEquals(addOnPerKeyName.Key) && n.Version.PackageVersionEquals(v.Version)),
                             AreWarningsVisible = areWarningsVisible,
                             Tags = v.Tags
                         }))
                    .OrderByDescending(v => v.Version, Deployment.Repository.Package.PackageHandler.Bare.VersionComparer).ToList());


                childNodes.ForEach(v => v.Parent = addOnParentNode);
            }

            addOnParentNode.Children = new ObservableCollection<AddOnTreeNode>(childNodes);
            nodes.Add(addOnParentNode);
        }
    }

    /// <summary>
    /// Adds each missing version to the node for its key. A group gets a new child. A leaf is
    /// replaced by a version-less parent whose children are the missing version followed by the old
    /// leaf. Entries whose key has no node are ignored.
    /// </summary>
    private void AddMissingVersionToTree(List<PackageInfo> missingVersions, ObservableCollection<AddOnTreeNode> nodes,
        bool areWarningsVisible)
    {
        foreach (var missingVersionItem in missingVersions)
        {
            var parentNode = nodes.FirstOrDefault(x => (x.Key.PackageKeyEquals(missingVersionItem.Key)));
            if (parentNode is not null)
            {
                if (parentNode.Children.Any())
                {
                    var node = CreateAddOnNode(new AddOnNodeParameter()
                    {
                        Name = missingVersionItem.Name,
                        DisplayVersion = true,
                        Version = missingVersionItem.Version,
                        PackageInfo = missingVersionItem,
                        IsVersionFromConfig = true,
                        AreWarningsVisible = areWarningsVisible
                    });

                    node.Parent = parentNode;
                    parentNode.Children.Add(node);
                }
                else
                {
                    var newParentNode = CreateAddOnNode(new AddOnNodeParameter()
                    {
                        Name = parentNode.Name,
                        DisplayVersion = true,
                        Version = null,
                        PackageInfo = parentNode.PackageInfo,
                        IsVersionFromConfig = true,
                        AreWarningsVisible = areWarningsVisible
                    });

                    var missingVersionNode = CreateAddOnNode(new AddOnNodeParameter()
                    {
                        Name = missingVersionItem.Name,
                        DisplayVersion = true,
                        Version = missingVersionItem.Version,
                        PackageInfo = missingVersionItem,
                        IsVersionFromConfig = true,
                        AreWarningsVisible = areWarningsVisible
                    });

                    var missingParentHierarchy = new List<AddOnTreeNode> { missingVersionNode, parentNode };

                    missingParentHierarchy.ForEach(n => n.Parent = newParentNode);
                    newParentNode.Children = new ObservableCollection<AddOnTreeNode>(missingParentHierarchy);
                    nodes.Remove(parentNode);
                    nodes.Add(newParentNode);
                }
            }
        }
    }

    /// <summary>
    /// Returns config entries whose key is absent from the server, grouped by key. ExceptBy yields
    /// one entry per key, so the first list keeps just one entry per missing key. The second
    /// comparison keeps every distinct config entry, so all versions of a missing key survive the
    /// key filter.
    /// </summary>
    private Dictionary<PackageKey, List<PackageInfo>> GetMissingArtifacts(List<PackageInfo> addOnsFromConfig, List<PackageInfo> addOnsFromServer)
    {
        var addOnKeysNotAvailableOnServer = addOnsFromConfig.ExceptBy(addOnsFromServer.Select(x => x.Key), x => x.Key, PackageExtensions.KeyEqualityComparer).ToList();
        var missingArtifacts = addOnsFromConfig.ExceptBy(addOnsFromServer, x => x, PackageExtensions.EqualityComparer).ToList();

        var filteredArtifacts = missingArtifacts.Where(x => addOnKeysNotAvailableOnServer.Any(y => x.Key.PackageKeyEquals(y.Key)));

        return filteredArtifacts.GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// Returns config entries not equal to any server entry, leaving out keys the server lacks
    /// entirely, since GetMissingArtifacts already adds those.
    /// </summary>
    private List<PackageInfo> GetMissingVersions(List<PackageInfo> addOnsFromConfig, List<PackageInfo> addOnsFromServer)
    {
        var addOnKeysNotAvailableOnServer = addOnsFromConfig.
            ExceptBy(addOnsFromServer.Select(x => x.Key), x => x.Key, PackageExtensions.KeyEqualityComparer)
            .Select(x => x.Key)
            .ToList();

        var missingVersions = addOnsFromConfig.ExceptBy(addOnsFromServer, x => x, PackageExtensions.EqualityComparer).ToList();

        if (addOnKeysNotAvailableOnServer.Count == 0)
        {
            return missingVersions;
        }

        return missingVersions
            .Where(x => !addOnKeysNotAvailableOnServer.Any(y => y.PackageKeyEquals(x.Key))).ToList();
    }
    #endregion

    /// <summary>
    /// Sole factory for nodes, so every node gets the property-change handler. DisplayVersion false
    /// stores a null Version. Warnings are computed only when AreWarningsVisible is set, and a
    /// missing foreground becomes black.
    /// </summary>
    private AddOnTreeNode CreateAddOnNode(AddOnNodeParameter parameter)
    {
        var node = new AddOnTreeNode(parameter.Key)
        {
            Name = parameter.Name,
            Version = parameter.DisplayVersion ? parameter.Version : null,
            HasWarning = parameter.AreWarningsVisible && CheckWarnings(parameter.PackageInfo),
            Warning = parameter.AreWarningsVisible ? SetWarningText(parameter.PackageInfo) : string.Empty,
            Tags = new ObservableCollection<string>(parameter.Tags ?? new List<string>()),
            PackageInfo = parameter.PackageInfo,
            Foreground = parameter.Foreground is null ? new SolidColorBrush(Color.FromRgb(0, 0, 0)) : parameter.Foreground,
            VersionIsFromConfig = parameter.IsVersionFromConfig,
            IsBold = parameter.IsBold,
            Background = parameter.Background
        };
        node.PropertyChanged += OnNodePropertyChanged;

        return node;
    }


    /// <summary>
    /// Joins up to two messages with a line break. Example: a required, unavailable package on an
    /// install needing 64-bit that is not 64-bit compatible gets both texts.
    /// </summary>
    private string SetWarningText(PackageInfo packageInfo)
    {
        StringBuilder warnings = new StringBuilder();

        if (IsAddOnNotOptional(packageInfo) && IsAddOnNotAvailable(packageInfo))
        {
            warnings.Append(Resources.FollowingPackagesCouldNotBeFound + Environment.NewLine + Resources.PleaseTakeNoteAndInstallThemManually);
        }
        // The 64-bit check applies only when the constructor's requires64Bit flag is set.
        if (_requires64Bit && IsNot64BitCompatible(packageInfo))
        {
            if (warnings.Length > 0)
            {
                warnings.AppendLine();
            }
            warnings.Append(Resources.WarningPackageNot64BitCompatible);
        }

        return warnings.Length > 0 ? warnings.ToString() : string.Empty;
    }

    /// <summary>
    /// Uses the same conditions as SetWarningText, so HasWarning and the warning text stay in step.
    /// </summary>
    private bool CheckWarnings(PackageInfo packageInfo)
    {
        return (IsAddOnNotOptional(packageInfo) && IsAddOnNotAvailable(packageInfo))
            || (_requires64Bit && IsNot64BitCompatible(packageInfo));
    }

    private static bool IsAddOnNotAvailable(PackageInfo packageInfo) => packageInfo.Status.Availability == PackageAvailability.NotAvailable;

    /// <summary>
    /// Only an explicit false matches the is false pattern.
    /// </summary>
    private static bool IsAddOnNotOptional(PackageInfo packageInfo) => packageInfo.Status.IsOptional is false;

    private static bool IsNot64BitCompatible(PackageInfo packageInfo) => packageInfo.Status.Is64BitCompatible is false;

    /// <summary>
    /// Unchecks enabled top-level nodes first. It then checks enabled children flagged as from
    /// config inside groups, and enabled flagged leaves. Group nodes are never checked directly
    /// here.
    /// </summary>
    private void SelectConfigurationFile()
    {
        foreach (var addOn in AddOns.Where(addOn => addOn.IsEnabled))
        {
            addOn.IsChecked = false;
        }

        foreach (var addOn in AddOns)
        {
            if (addOn.Children.Any())
            {
                foreach (var addOnChild in addOn.Children.Where(addOnChild => addOnChild.VersionIsFromConfig && addOnChild.IsEnabled))
                {
                    addOnChild.IsChecked = true;
                }

                continue;
            }

            if (addOn.IsEnabled && addOn.VersionIsFromConfig)
            {
                addOn.IsChecked = true;
            }
        }
    }

    /// <summary>
    /// Selection starts from a clean state, then covers either the whole tree or only the filtered
    /// view.
    /// </summary>
    private void SelectAllAddOns(bool onlyNewest)
    {
        foreach (var item in AddOns.Where(a => a.IsEnabled))
        {
            item.IsChecked = false;
        }

        if (!string.IsNullOrEmpty(SearchKeyword))
        {
            SelectSearchAddOns(onlyNewest);
        }
        else
        {
            SelectAllAddOns_NoActiveSearch(onlyNewest);
        }
    }

    private void SelectAllAddOns_NoActiveSearch(bool onlyNewest)
    {
        // Basic setting of selection for all should work regardless of the 
        // context, as all of the nodes needed for plain "select All" are in AddOns
        if (onlyNewest)
        {
            foreach (var node in AddOns.Where(a => a.IsEnabled && a.Version != null))
            {
                node.IsChecked = true;
            }
            foreach (var node in AddOns.Where(a => a.IsEnabled && a.Version == null))
            {
                SelectChildren(onlyNewest, node);
            }
        }
        else
        {
            // Only enabled top-level nodes are set here, group nodes included.
            foreach (var node in AddOns.Where(a => a.IsEnabled))
            {
                node.IsChecked = true;
            }
        }
    }

    /// <summary>
    /// Only top-level items passing the filter are visited. A visible group has its children
    /// selected whatever their own names are.
    /// </summary>
    private void SelectSearchAddOns(bool onlyNewest)
    {
        // If a user has specified search filter, iterate through the CollectionView instead and
        // only select packages currently visible in the list
        foreach (var item in AddOnsView)
        {
            if (item is AddOnTreeNode node)
            {
                // A disabled leaf is skipped. A disabled node with children still goes through
                // SelectChildren, which checks only enabled children.
                if (node.Version != null && node.IsEnabled)
                {
                    node.IsChecked = true;
                }
                else if (node.Children != null && node.Children.Any())
                {
                    SelectChildren(onlyNewest, node);
                }
            }
        }
    }

    private void SelectChildren(bool onlyNewest, AddOnTreeNode parent)
    {
        if (onlyNewest)
        {
            // Takes the highest version among enabled children that have one. MaxBy returns null
            // when there is none, and nothing is checked then.
            var newestChild = parent.Children.Where(x => x.IsEnabled && x.Version != null).MaxBy(x => x.Version);
            if (newestChild is not null)
                newestChild.IsChecked = true;
        }
        else
        {
            // Every enabled child with a version is checked.
            foreach (var child in parent.Children.Where(x => x.IsEnabled && x.Version != null))
            {
                child.IsChecked = true;
            }
        }
    }

    /// <summary>
    /// Adds a PackageTagModel for each distinct tag in the tree not already listed, comparing tag
    /// strings exactly. Tags from earlier trees stay in the list. It ends by refreshing the filter.
    /// </summary>
    private void SetFilterTag()
    {
        foreach (var tag in AddOns.SelectMany(a => a.Tags?.ToList() ?? []).Distinct())
        {
            if (!PackageTags.Any(p => p.Tag.Equals(tag)))
            {
                var tagItem = new PackageTagModel(tag, _settingsProvider);
                PackageTags.Add(tagItem);
                tagItem.SetTag(tag);
            }
        }
        Filter();
    }

    /// <summary>
    /// Runs on both opening and closing, collecting tags again and refreshing the view.
    /// </summary>
    partial void OnIsTagPopupOpenChanged(bool value)
    {
        SetFilterTag();
    }

    /// <summary>
    /// A null (mixed) value is ignored, so OnNodePropertyChanged setting null does not overwrite
    /// checks. True or false is pushed to enabled top-level nodes. Mid-loop each change makes
    /// SelectAll null, which does nothing here, and the last change settles it back to the pushed
    /// value.
    /// </summary>
    partial void OnSelectAllChanged(bool? value)
    {
        if (value.HasValue)
        {
            foreach (var addOn in AddOns)
            {
                if (addOn.IsEnabled)
                {
                    addOn.IsChecked = value;
                }
            }
        }
    }

    /// <summary>
    /// Refresh re-runs FilterMethod with the new keyword, because live filtering tracks only Name.
    /// </summary>
    partial void OnSearchKeywordChanged(string oldValue, string newValue)
    {
        AddOnsView.Refresh();
    }
    #endregion
}
