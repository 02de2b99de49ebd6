/*
 * Filters a list of installation cards by a free-text query and builds a summary of what matched
 * on each card. The constructor classifies the query once through Prepare. Execute then walks the
 * cards in their given order and sends each one to one or more Search methods, chosen by that
 * classification. Those methods add the card to the result list once and record the matched text
 * in FoundEntries under a category key. Execute renders FoundEntries into each matched card's
 * FoundFilteredInstallations text. Both result collections live on the instance and are only ever
 * added to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ELREVIA.Installer.WPF.Interfaces;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.WPF.Services
{
    public class InstallationSearch
    {
        /// <summary>
        /// Unknown means a plain substring query, checked against the product key, add-on names and
        /// installation names together.
        /// </summary>
        private enum Kind
        {
            Unknown,
            InstallationVersion,
            AddonVersion 
        }

        public InstallationSearch(string searchText, List<IInstallationCardViewModel> installationCards)
        {
            SearchText = searchText;
            InstallationCards = installationCards;
            Prepare();
        }

        private string SearchText { get; set; }

        private Kind Type { get; set; }


        private List<IInstallationCardViewModel> InstallationCards { get; }

        /// <summary>
        /// Cards that matched, in the order of InstallationCards. Each card appears at most once,
        /// because every Search method checks Contains before adding.
        /// </summary>
        private List<IInstallationCardViewModel> SearchedInstallationCards { get; } = [];

        /// <summary>
        /// Per card, a map from category key to matched texts; one category can hold several
        /// entries, for example one per matching add-on.
        /// </summary>
        private Dictionary<IInstallationCardViewModel, Dictionary<string, List<string>>> FoundEntries { get; } = [];

        /// <summary>
        /// Maps the category keys passed to AddOrAppendEntries to localized labels. Execute looks
        /// each key up with the indexer, so a key missing here would throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string ,string> _categories = new()
        {
            { "Version", Resources.Version },
            { "Package Name", Resources.Header_AddOns },
            { "Installation Name", Resources.InstallationName }
        };
        
        /// <summary>
        /// Set only together with Kind.AddonVersion, which is why SearchAddonVersion can read it
        /// with the null-forgiving operator.
        /// </summary>
        private Tuple<string, SemanticVersion>? AddonVersionSearchParts { get; set; }

        /// <summary>
        /// The last space-separated word is tried as a version. For example, "Foo Bar 2.1.0." gives
        /// name "Foo Bar" and version text "2.1.0" once the trailing dot is dropped. If that text
        /// parses, the query becomes an add-on version search and SearchText is left as typed.
        /// </summary>
        private void Prepare()
        {
            Type = Kind.Unknown;

            if (SearchText.Contains(' '))
            {
                var split = SearchText.Split(" ");
                // Always true once the text contains a space, since Split then yields at least two
                // parts.
                if (split.Length > 1)
                {
                    var name = string.Join(" ", split.SkipLast(1));
                    var versionString = split.Last();
                    if (versionString.EndsWith(".")) versionString = versionString[..^1];
                    if (SemanticVersion.TryParse(versionString, out var version))
                    {
                        Type = Kind.AddonVersion;
                        AddonVersionSearchParts = new Tuple<string, SemanticVersion>(name, version);
                        return;
                    }
                }

                // Reached only when the last word is not a version; trimming happens only here, so
                // a query without spaces is used as is.
                SearchText = SearchText.Trim();
            }

            // Checked after trimming and case-sensitively: "SP..." selects the product key search,
            // while "sp..." falls back to Unknown, which still searches the product key among
            // other fields.
            if (SearchText.StartsWith("SP"))
            {
                Type = Kind.InstallationVersion;
            }
        }

        public List<IInstallationCardViewModel> Execute()
        {
            foreach (var card in InstallationCards)
            {
                var found = false;
                // An empty query keeps every card and clears any summary left over from a previous
                // search.
                if (string.IsNullOrEmpty(SearchText))
                {
                    SearchedInstallationCards.Add(card);
                    card.FilterText = "";
                    card.FoundFilteredInstallations = "";
                }
                else 
                {
                    switch (Type)
                    {
                        case Kind.InstallationVersion:
                            found = SearchInstallationVersion(card);
                            break;
                        case Kind.AddonVersion:
                            found = SearchAddonVersion(card);
                            break;
                        default:
                            found = SearchUnknown(card);
                            break;
                    }

                    // FoundEntries always holds the card when found is true, because each Search
                    // method calls AddOrAppendEntries at the point where it sets found.
                    if (found)
                    {
                        card.FilterText = SearchText;
                        // For example, add-on entries "A  - 1.0" and "B  - 2.0" render as a new
                        // line with the localized add-ons label and ": ", followed by each entry
                        // on its own line.
                        var cardText = new StringBuilder();
                        foreach (var (category, entries) in FoundEntries[card])
                        {
                            StringBuilder entriesText = new StringBuilder();
                            foreach (var entry in entries)
                            {
                                entriesText.Append($"{System.Environment.NewLine}{entry}");
                            }
                            cardText.Append($"{System.Environment.NewLine}{_categories[category]}: {entriesText.ToString()}");
                        }
                        card.FoundFilteredInstallations = cardText.ToString();
                    }
                }
            }

            return SearchedInstallationCards;
        }

        /// <summary>
        /// Each search runs on its own rather than stopping at the first hit, so the summary lists
        /// matches from every category.
        /// </summary>
        private bool SearchUnknown(IInstallationCardViewModel card)
        {
            var found = SearchInstallationVersion(card);
            if (SearchAddonName(card)) found = true;
            if (SearchInstallationName(card)) found = true;
            return found;
        }

        private bool SearchInstallationName(IInstallationCardViewModel card)
        {
            var found = false;
            // Both sides are lowercased for a case-insensitive substring match. Info.Name takes
            // precedence, and InstallationName is checked only when Info.Name is null or does not
            // match, so a card gets at most one name entry per call.
            if (card.Installation.Info.Name != null && card.Installation.Info.Name.ToLower().Contains(SearchText.ToLower()))
            {

                found = true;
                if (!SearchedInstallationCards.Contains(card)) SearchedInstallationCards.Add(card);
                AddOrAppendEntries(card, "Installation Name", card.Installation.Info.Name ?? string.Empty);

            } else if (card.Installation.InstallationName != null && card.Installation.InstallationName.ToLower().Contains(SearchText.ToLower()))
            {

                found = true;
                if (!SearchedInstallationCards.Contains(card)) SearchedInstallationCards.Add(card);
                AddOrAppendEntries(card, "Installation Name", card.Installation.InstallationName ?? string.Empty);

            }

            return found;
        }

        private bool SearchAddonName(IInstallationCardViewModel card)
        {
            var found = false;
            foreach (var addon in card.Installation.AddOns)
            {
                // A name match wins; the package Id2 is tried only for add-ons whose name is null
                // or does not match.
                if (addon.Name?.ToLower().Contains(SearchText.ToLower()) ?? false)
                {
                    
                    found = true;
                    if(!SearchedInstallationCards.Contains(card)) SearchedInstallationCards.Add(card);
                    AddOrAppendEntries(card, "Package Name", $"{addon.Name}  - {addon.Package.Version}");
                } else if (addon.Package.Key.Id2?.ToLower().Contains(SearchText.ToLower()) ?? false)
                {
                    // An Id2 whose text equals the package Id is not reported, so only a distinct
                    // Id2 counts as a hit.
                    if (addon.Package.Key.Id2 != addon.Package.Key.Id.ToString())
                    {
                        found = true;
                        if (!SearchedInstallationCards.Contains(card)) SearchedInstallationCards.Add(card);
                        AddOrAppendEntries(card, "Package Name", $"{addon.Package.Key.Id2}  - {addon.Package.Version}");
                    }

                    
                    
                }
            }

            return found;
        }

        private bool SearchAddonVersion(IInstallationCardViewModel card)
        {
            var found = false;
            foreach (var addon in card.Installation.AddOns)
            {
                // Both the name fragment in Item1 and the version in Item2 must match; the version
                // comparison is left to CompareVersionSeparately.
                var versionMatch = addon.Package.Version.CompareVersionSeparately(AddonVersionSearchParts!.Item2);
                if ((addon.Name?.ToLower().Contains(AddonVersionSearchParts.Item1.ToLower()) ?? false) & versionMatch) {
                    
                    found = true;
                    if(!SearchedInstallationCards.Contains(card)) SearchedInstallationCards.Add(card);
                    AddOrAppendEntries(card, "Package Name", $"{addon.Name} - {addon.Package.Version}");
                }
            }

            return found;
        }

        private bool SearchInstallationVersion(IInstallationCardViewModel card)
        {
            var found = false;
            
            // Case-insensitive substring search within the product key string.
            if (card.Installation.ProductId.KeyString.ToLower().Contains(SearchText.ToLower()))
            {
                found = true;
                if (!SearchedInstallationCards.Contains(card)) SearchedInstallationCards.Add(card);
                AddOrAppendEntries(card, "Version", card.Installation.ProductId.KeyString ?? string.Empty);
            }

            return found;
        }

        /// <summary>
        /// Creates the inner dictionary or list on first use; duplicate entries are kept as added.
        /// </summary>
        private void AddOrAppendEntries(IInstallationCardViewModel card, string category, string entry)
        {
            if (FoundEntries.ContainsKey(card))
            {
                if (FoundEntries[card].ContainsKey(category))
                {
                    FoundEntries[card][category].Add(entry);
                }
                else FoundEntries[card].Add(category, [entry]);
            }
            else
            {
                FoundEntries.Add(card, new Dictionary<string, List<string>>()
                {
                    {category, [entry]}
                });
            }
        }
    }
}
