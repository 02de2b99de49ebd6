/*
 * Compares two lists of add-ons and builds one display tree per list, with rows that line up so
 * the two can be shown side by side. Add-ons are grouped by package key. A key found in only one
 * list becomes colored rows in that list's tree and DummyItem placeholders at the same position in
 * the other tree. Keys in both lists are then compared version by version, and a key with several
 * entries becomes a parent node with its entries as children. Compare is the only public entry
 * point, and the private helpers append to the shared result trees in call order, which fixes
 * every row's position.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using System.Windows.Media;
using ELREVIA.Installer.Interfaces.Packages;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Interfaces.AddOnTree;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.ViewModels.AddOnTree.SimpleAddOnTree
{
    public class AddOnListComparer
    {
        /// <summary>
        /// Version given to every parent node that stands for a whole key rather than for one
        /// version, in both trees.
        /// </summary>
        private readonly SemanticVersion _ignoreVersion = new SemanticVersion("0.0.0.0");

        public AddOnCompareResult Compare(
            List<AddOn> addOnList1,
            List<AddOn> addOnList2)
        {
            var result1 = new AddOnTreeData();
            var result2 = new AddOnTreeData();

            // Each group holds a key's add-ons. The helpers look groups up again with
            // PackageKeyEquals, and First throws InvalidOperationException if that lookup
            // disagrees with the equality GroupBy and Intersect used.
            var group1 = addOnList1.GroupBy(x => x.Package.Key).ToList();

            var group2 = addOnList2.GroupBy(x => x.Package.Key).ToList();

            var matchingKeys = addOnList1.Select(x => x.Package.Key).Intersect(addOnList2.Select(x => x.Package.Key)).ToList();
            // singleInGroup1 and missingInGroup2 hold the same keys, as do singleInGroup2 and
            // missingInGroup1, because Except yields distinct keys either way. One copy drives the
            // real rows and the other drives the placeholders.
            var singleInGroup1 = addOnList1.Select(x => x.Package.Key).Except(addOnList2.Select(x => x.Package.Key)).ToList();
            var singleInGroup2 = addOnList2.Select(x => x.Package.Key).Except(addOnList1.Select(x => x.Package.Key)).ToList();
            var missingInGroup1 = group2.Select(x => x.Key).Except(group1.Select(x => x.Key)).ToList();
            var missingInGroup2 = group1.Select(x => x.Key).Except(group2.Select(x => x.Key)).ToList();

            // The first list's own keys and their placeholders in the second tree come first, then
            // the second list's own keys and their placeholders in the first tree, so the row
            // positions of the two trees correspond.
            AddMissingKeys(missingInGroup2, group1, result2);

            AddKeysThatOnlyExistInOneList(singleInGroup1, group1, result1, Brushes.Green);
            AddMissingKeys(missingInGroup1, group2, result1);
            AddKeysThatOnlyExistInOneList(singleInGroup2, group2, result2, Brushes.Blue);

            // Shared keys come last in both trees. Each one adds the same number of top-level rows
            // to each tree, so the alignment built above is kept.
            AddVersionsThatAreExclusiveToOneList(matchingKeys, group1, group2, Brushes.Green, Brushes.Blue, result1, result2);

            var result = new AddOnCompareResult
                         {
                             List1 = result1,
                             List2 = result2
                         };

            return result;
        }

        private void AddVersionsThatAreExclusiveToOneList(List<PackageKey> matchingKeys,
            List<IGrouping<PackageKey, AddOn>> groupByKey1,
            List<IGrouping<PackageKey, AddOn>> groupByKey2,
            SolidColorBrush colorFirstList,
            SolidColorBrush colorSecondList,
            AddOnTreeData result1,
            AddOnTreeData result2)
        {
            foreach (var group in matchingKeys)
            {
                var addOnsInSecondList = groupByKey2.First(x => x.Key.PackageKeyEquals(group)).ToList();
                var addOns = groupByKey1.First(x => x.Key.PackageKeyEquals(group)).ToList();

                // Both groups exist because matchingKeys came from the intersection. The name from
                // the first list is used for the key's rows in both trees.
                var addOnName = addOns.First().Name;

                var list1 = addOns.Select(x => x.Package.Version).ToList();
                var list2 = addOnsInSecondList.Select(x => x.Package.Version).ToList();
                // Intersect and Except return distinct versions, so duplicate versions under one
                // key collapse to a single row here. The one-list helpers instead keep one row per
                // add-on.
                var matchingVersion = list1.Intersect(list2).ToList();


                var singlesList1 = list1.Except(matchingVersion).ToList();
                var singlesList2 = list2.Except(matchingVersion).ToList();
                // These equal singlesList2 and singlesList1 respectively. They are used to place
                // DummyItems in the opposite tree.
                var missingVersionsInList1 = list2.Except(list1).ToList();
                var missingVersionsInList2 = list1.Except(list2).ToList();
                // Example: list 1 has only 1.0 and list 2 has only 2.0. There is no match and one
                // single on each side, so each tree gets a single red row for the key instead of a
                // colored row facing a placeholder.
                if (matchingVersion.Count == 0 && singlesList1.Count == 1 && singlesList2.Count == 1)
                {
                    var treeItems1 = singlesList1.Select(x => new AddOnTreeItem(group, x, addOnName)
                                                              {
                                                                  ForegroundColor = Brushes.Red
                                                              });

                    var treeItems2 = singlesList2.Select(x => new AddOnTreeItem(group, x, addOnName)
                                                              {
                                                                  ForegroundColor = Brushes.Red
                                                              });

                    result1.Nodes.AddRange(treeItems1);
                    result2.Nodes.AddRange(treeItems2);
                }
                else
                {
                    // Example: versions {1.0, 2.0} against {2.0, 3.0}. Tree 1 gets 2.0 uncolored,
                    // 1.0 in colorFirstList and a DummyItem for 3.0. Tree 2 gets 2.0, 3.0 in
                    // colorSecondList and a DummyItem for 1.0. Both lists are sorted with the same
                    // comparer.
                    var treeNodesList1 = matchingVersion.Select(x => new AddOnTreeItem(group, x, addOnName))
                                                        .Concat<ITreeViewItem>(
                                                            singlesList1.Select(x => new
                                                                AddOnTreeItem(group, x, addOnName)
                                                            {
                                                                ForegroundColor = colorFirstList
                                                            }))
                                                        .Concat(missingVersionsInList1.Select(x => new DummyItem(group, x, 0)))
                                                        .ToList()
                                                        .Order(new AddOnTreeViewItemComparer())
                                                        .ToList();

                    var treeNodesList2 = matchingVersion.Select(x => new AddOnTreeItem(group, x, addOnName))
                                                        .Concat<ITreeViewItem>(
                                                            singlesList2.Select(x => new
                                                                AddOnTreeItem(group, x, addOnName)
                                                            {
                                                                ForegroundColor = colorSecondList
                                                            }))
                                                        .Concat(missingVersionsInList2.Select(x => new DummyItem(group, x, 0)))
                                                        .ToList()
                                                        .Order(new AddOnTreeViewItemComparer())
                                                        .ToList();

                    // Each list holds one entry per version in the union of both sides, so the two
                    // counts are always equal and both trees take the same branch. More than one
                    // version becomes a parent node over the sorted entries, while a single
                    // version stays a flat row.
                    if (treeNodesList1.Count > 1)
                    {
                        var addOnTreeItem = new AddOnTreeItem(group, _ignoreVersion, addOnName)
                                            {
                                                Children = treeNodesList1
                                            };
                        result1.Nodes.Add(addOnTreeItem);

                        var addOnTreeItem2 = new AddOnTreeItem(group, _ignoreVersion, addOnName)
                                            {
                                                Children = treeNodesList2
                                            };
                        result2.Nodes.Add(addOnTreeItem2);
                    }
                    else
                    {
                        result1.Nodes.AddRange(treeNodesList1);
                        result2.Nodes.AddRange(treeNodesList2);
                    }
                }
            }
        }

        private void AddKeysThatOnlyExistInOneList(
            List<PackageKey> keysOnlyIn1,
            List<IGrouping<PackageKey, AddOn>> groupByKey1,
            AddOnTreeData result1,
            SolidColorBrush brush)
        {
            foreach (var key in keysOnlyIn1)
            {
                // The grouping always has at least one add-on, so First in the single-item branch
                // cannot fail.
                var addOns = groupByKey1.First(x => x.Key.PackageKeyEquals(key)).ToList();
                // This counts add-ons, not distinct versions, so two add-ons with the same version
                // still produce a parent node. AddMissingKeys applies the same test to the same
                // group, so the other tree gets a matching placeholder parent.
                if (addOns.Count > 1)
                {
                    var collection = addOns
                                     .Select(x =>
                                                 new AddOnTreeItem(key, x.Package.Version, x.Name)
                                                 {
                                                     ForegroundColor = brush
                                                 })
                                     .ToList();
                    // The parent carries no single add-on, so it is labelled with key.DisplayId(),
                    // the same label AddMissingKeys gives the placeholder parent.
                    AddOnTreeItem newItem = new AddOnTreeItem(key, _ignoreVersion, key.DisplayId())
                                            {
                                                Children = collection.Cast<ITreeViewItem>().ToList()
                                            };
                    result1.Nodes.Add(newItem);
                }
                else
                {
                    var singleItem = new AddOnTreeItem(key, addOns.First().Package.Version, addOns.First().Name)
                                        {
                                            ForegroundColor = brush
                                        };
                    result1.Nodes.Add(singleItem);
                }
            }
        }

        /// <summary>
        /// Mirrors AddKeysThatOnlyExistInOneList for the opposite tree. It produces one DummyItem
        /// per add-on, either under a parent node or as a flat row, so the shape matches the real
        /// rows row for row.
        /// </summary>
        private void AddMissingKeys(
            List<PackageKey> missingKeys,
            List<IGrouping<PackageKey, AddOn>> groupByKey,
            AddOnTreeData result)
        {
            foreach (var missingKey in missingKeys)
            {
                var addOns = groupByKey.First(x => x.Key.PackageKeyEquals(missingKey));

                // Count() enumerates the grouping. With exactly one add-on, the loop below adds a
                // single DummyItem.
                if (addOns.Count() > 1)
                {
                    var items = addOns.ToList()
                                      .Select(x =>
                                                  new DummyItem(missingKey, x.Package.Version, 0))
                                      .ToList();
                    AddOnTreeItem newItem = new AddOnTreeItem(missingKey, _ignoreVersion, missingKey.DisplayId())
                                            {
                                                Children = items.Cast<ITreeViewItem>().ToList()
                                            };
                    result.Nodes.Add(newItem);
                }
                else
                {
                    foreach (var addOn in addOns)
                    {
                        var treeItem = new DummyItem(missingKey, addOn.Package.Version, 0);
                        result.Nodes.Add(treeItem);
                    }
                }
            }
        }
    }

    [ExcludeFromCodeCoverage]
    public class AddOnTreeData : ITreeViewData
    {
        /// <summary>
        /// Top-level rows of one tree. The comparer only appends to this list, so row order is the
        /// order of the calls in Compare.
        /// </summary>
        public List<ITreeViewItem> Nodes { get; } = [];
    }
}
