/*
 * Compares the add-ons of two installations, grouped by package key. Compare builds one
 * AddonComparison per key. List 1 holds every base add-on with that key. List 2 holds base add-ons
 * whose exact version also appears in the compare set, plus compare add-ons whose versions are not
 * already in it. Keys found only in the compare set get an entry with an empty list 1. The
 * returned list is the instance's own field, which is cleared and refilled on each call.
 */
using System.Collections.Generic;
using System.Linq;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Models
{
    // compares two installations
    public class InstallationComparison
    {
        readonly AddOn[] _baseAddOns;
        readonly AddOn[] _compareAddOns;
        readonly List<AddonComparison> _addOnComparison = new List<AddonComparison>();

        public InstallationComparison(AddOn[] baseAddOns, AddOn[] compareAddOns)
        {
            _baseAddOns = baseAddOns;
            _compareAddOns = compareAddOns;
        }

        public List<AddonComparison> Compare()
        {
            // Cleared first so repeated calls do not accumulate entries; a list returned earlier
            // is this same object and changes with it.
            _addOnComparison.Clear();
            
            // If either side is null, the result is a fresh empty list rather than a list of every
            // add-on reported as missing.
            if (_baseAddOns == null || _compareAddOns == null)
            {
                return new List<AddonComparison>();
            }

            CollectDifferences();

            return _addOnComparison;
        }

        private void CollectDifferences()
        {
            var baseGroups = _baseAddOns.GroupBy(r => r.Package.Key);
            var compareGroups = _compareAddOns.GroupBy(r => r.Package.Key);
            
            foreach (var baseGroup in baseGroups)
            {
                var addonList = new List<AddOn>();
                var listWithSameKey = new List<AddOn>();

                foreach (var addOn in baseGroup)
                {
                    // The group is found with PackageKeyEquals, but a base add-on only matches
                    // when Version.Equals holds exactly.
                    var matchingCompareGroup = compareGroups.FirstOrDefault(r => r.Key.PackageKeyEquals(baseGroup.Key));

                    AddOn matchingAddOn = matchingCompareGroup?.FirstOrDefault(r => r.Package.Version.Equals(addOn.Package.Version));

                    addonList.Add(addOn);

                    // Example: base has A 1.0 and A 1.1, and compare has A 1.1. Then list 1 is
                    // {1.0, 1.1} and list 2 is {1.1}.
                    if (matchingAddOn != null)
                    {
                        listWithSameKey.Add(addOn);
                    }
                }

                _addOnComparison.Add(new AddonComparison
                {
                    PackageKey = baseGroup.Key, 
                    AddOnsList1 = addonList, 
                    AddOnsList2 = listWithSameKey
                });
            }

            // Continuing the example, if compare also has A 2.0: A 1.1 is already in list 2 by
            // PackageVersionEquals and is skipped, while 2.0 is added, giving list 2 = {1.1, 2.0}.
            // A key B present only in compare gets an entry with list 2 = {B}.
            foreach (var compareGroup in compareGroups)
            {
                foreach (var addOn in compareGroup)
                {
                    var addonComparison = _addOnComparison.Find(a => a.PackageKey.Equals(addOn.Package.Key));
                    if (addonComparison == null)
                    {
                        _addOnComparison.Add(new AddonComparison
                        {
                            PackageKey = addOn.Package.Key, 
                            AddOnsList2 = new List<AddOn> {addOn}
                        });
                    }
                    else
                    {
                        if (!addonComparison.AddOnsList2.Exists(r => r.Package.Version.PackageVersionEquals(addOn.Package.Version)))
                        {
                            addonComparison.AddOnsList2.Add(addOn);
                        }
                    }
                }
            }
        }
    }

    public class AddonComparison
    {
        public PackageKey PackageKey;
        public List<AddOn> AddOnsList1 = new List<AddOn>();
        public List<AddOn> AddOnsList2 = new List<AddOn>();

        /// <summary>
        /// True whenever either list is empty, as for a key that only one side supplied.
        /// </summary>
        public bool IsPackageMissing => !AddOnsList1.Any() || !AddOnsList2.Any();

        public bool IsAnyVersionMissing => MissingInInstallation2List.Any() || MissingInInstallation1List.Any();

        // return missing addons in list 2
        public List<AddOn> MissingInInstallation2List
        {
            get
            {
                return AddOnsList1.FindAll(r => ! r.Package.Version.Equals(new SemanticVersion(@"0.0.0.0")))
                    .FindAll(r => ! AddOnsList2.Exists(a => a.Package.Key.Equals(r.Package.Key) && a.Package.Version.Equals(r.Package.Version)));
            }
        }

        // return missing addons in list 1
        public List<AddOn> MissingInInstallation1List
        {
            get
            {
                return AddOnsList2.FindAll(r => ! r.Package.Version.Equals(new SemanticVersion(@"0.0.0.0")))
                    .FindAll(r => ! AddOnsList1.Exists(a => a.Package.Key.Equals(r.Package.Key) && a.Package.Version.Equals(r.Package.Version)));
            }
        }        
    }
}
