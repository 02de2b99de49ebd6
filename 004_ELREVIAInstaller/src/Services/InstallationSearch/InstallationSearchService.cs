/*
 * Checks one installation against a search text across its product id, installation names and
 * add-on names or package ids, collecting labelled match texts in one shared SearchResult. The
 * checks run in a fixed order with a cancellation test between each, and any cancellation makes
 * the call return an empty non-match instead of a partial result. An empty search text matches
 * everything.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Services.InstallationSearch;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services.InstallationSearch
{
    public class InstallationSearchService : IInstallationSearchService
    {
        /// <summary>
        /// Caps the add-on loop at one worker per logical processor.
        /// </summary>
        private readonly ParallelOptions _parallelAddOnsOptions = new ParallelOptions
        { MaxDegreeOfParallelism = Environment.ProcessorCount };

        public SearchResult IsMatchingInstallation(Models.Installation installation, string searchText, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(searchText))
            {
                // Empty or null text short-circuits to a match with no result text, so no field is
                // inspected.
                return new SearchResult(string.Empty, true);
            }

            var searchResult = new SearchResult(searchText, false);

            if (cancellationToken.IsCancellationRequested)
            {
                // The searchResult built so far is discarded here and after each later step, so a
                // caller never sees matches from an interrupted search.
                return new SearchResult(string.Empty, false);
            }

            IsMatchingProduct(searchResult, installation, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return new SearchResult(string.Empty, false);
            }

            IsMatchingInstallationName(searchResult, installation, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return new SearchResult(string.Empty, false);
            }

            IsMatchingAddOns(searchResult, installation, cancellationToken);

            if (cancellationToken.IsCancellationRequested)
            {
                return new SearchResult(string.Empty, false);
            }

            return searchResult;
        }

        private void IsMatchingAddOns(SearchResult searchResult, Models.Installation installation, CancellationToken cancellationToken)
        {
            // Add-ons are scanned concurrently, so several workers may append to the same
            // searchResult, and the order of the appended entries depends on scheduling.
            Parallel.ForEach(installation.AddOns, _parallelAddOnsOptions,
                (Models.AddOn addOn, ParallelLoopState _) =>
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A worker that sees cancellation marks the result a non-match; the caller
                        // then replaces it with an empty result anyway.
                        searchResult.IsMatch = false;
                        return;
                    }

                    if (addOn.Name?.Contains(searchResult.FilterText, StringComparison.InvariantCultureIgnoreCase) == true)
                    {
                        searchResult.AddOrAppendResultText("Package Name", $"{addOn.Name} - {addOn.Package.Version}");
                        // A name match skips the Id2 check, so each add-on adds at most one entry.
                        return;
                    }

                    // Id2 is the fallback for add-ons whose name is null or does not contain the
                    // text.
                    if (!string.IsNullOrEmpty(addOn.Package.Key.Id2) &&
                        addOn.Package.Key.Id2.Contains(searchResult.FilterText, StringComparison.InvariantCultureIgnoreCase))
                    {
                        searchResult.AddOrAppendResultText("Package Name", $"{addOn.Package.Key.Id2} - {addOn.Package.Version}");
                    }
                });
        }

        private void IsMatchingInstallationName(SearchResult searchResult, Models.Installation installation, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                searchResult.IsMatch = false;
                return;
            }

            // Info.Name is preferred; InstallationName is checked only when Info.Name does not
            // match, giving at most one Installation Name entry.
            if (!string.IsNullOrEmpty(installation.Info.Name) &&
                installation.Info.Name.Contains(searchResult.FilterText, StringComparison.InvariantCultureIgnoreCase))
            {
                searchResult.AddOrAppendResultText("Installation Name", installation.Info.Name);
                return;
            }

            if (!string.IsNullOrEmpty(installation.InstallationName) &&
                installation.InstallationName.Contains(searchResult.FilterText, StringComparison.InvariantCultureIgnoreCase))
            {
                searchResult.AddOrAppendResultText("Installation Name", installation.InstallationName);
            }
        }

        private void IsMatchingProduct(SearchResult searchResult, Models.Installation installation, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                searchResult.IsMatch = false;
                return;
            }

            // The product id string is matched as a substring, ignoring case, and reported under
            // the Version label.
            if (installation.ProductId.ProductIdString().Contains(searchResult.FilterText, StringComparison.InvariantCultureIgnoreCase))
            {
                searchResult.AddOrAppendResultText("Version", installation.ProductId.ProductIdString());
            }
        }
    }
}
