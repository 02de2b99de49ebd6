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

        /// <summary>
        /// Each call clears and refills the same list instance, so a list returned earlier changes
        /// when Compare is called again.
        /// </summary>
        public List<AddonComparison> Compare()
        {
            _addOnComparison.Clear();
            
            // When either side is null, a new empty list is returned instead of the shared one.
            if (_baseAddOns == null || _compareAddOns == null)
            {
                return new List<AddonComparison>();
            }

            CollectDifferences();

            return _addOnComparison;
        }

        private void CollectDifferences()
        {
            var package1V = _baseAddOns.GroupBy(r => r.Package.Key);
            var package2V = _compareAddOns.GroupBy(r => r.Package.Key);
            
            // AddOnsList1 holds every base add-on for the key; AddOnsList2 starts with the base
            // versions that also exist under a matching key in the compared set.
            foreach (var packageK in package1V)
            {
                var addonList = new List<AddOn>();
                var listWithSameKey = new List<AddOn>();

                foreach (var version in packageK)
                {
                    // The lookup depends only on the group key, so it gives the same result for
                    // every version in the group.
                    var packageKMatchInList2 = package2V.FirstOrDefault(r => r.Key.PackageKeyEquals(packageK.Key));

                    AddOn missingAddOn = packageKMatchInList2?.FirstOrDefault(r => r.Package.Version.Equals(version.Package.Version));

                    addonList.Add(version);

                    if (missingAddOn != null)
                    {
                        listWithSameKey.Add(version);
                    }
                }

                _addOnComparison.Add(new AddonComparison
                {
                    PackageKey = packageK.Key, 
                    AddOnsList1 = addonList, 
                    AddOnsList2 = listWithSameKey
                });
            }

            // Keys found only in the compared set get an entry with an empty AddOnsList1; versions
            // not yet in AddOnsList2 are appended to existing entries.
            foreach (var packageL in package2V)
            {
                foreach (var version in packageL)
                {
                    var addonComparison = _addOnComparison.Find(a => a.PackageKey.Equals(version.Package.Key));
                    if (addonComparison == null)
                    {
                        _addOnComparison.Add(new AddonComparison
                        {
                            PackageKey = version.Package.Key, 
                            AddOnsList2 = new List<AddOn> {version}
                        });
                    }
                    else
                    {
                        if (!addonComparison.AddOnsList2.Exists(r => r.Package.Version.PackageVersionEquals(version.Package.Version)))
                        {
                            addonComparison.AddOnsList2.Add(version);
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
        /// True when the package is present on only one side.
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
