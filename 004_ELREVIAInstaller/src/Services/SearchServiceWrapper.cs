/*
 * Merges several search services that share key, version and criteria types into one service. A
 * search hands the criteria to each underlying service in list order and concatenates the results
 * that are not null. A later service's results are therefore subscribed to only after the earlier
 * ones complete. Setting the initialization flag pushes it to every service, and reading it
 * returns true if any service waits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

using Deployment.Repository;
using Deployment.Search;
using Deployment.Search.Setup;

namespace ELREVIA.Installer.Services
{
    public class SearchServiceWrapper<TKey, TVersion, TSearchCriteria> : ISearchService<TKey, TVersion, TSearchCriteria>
        where TSearchCriteria : ISearchCriteria<TKey, TVersion>
    {
        private readonly IList<ISearchService<TKey, TVersion, TSearchCriteria>> _underlyingSearchServices;
        public string Name { get; }

        public SearchServiceWrapper(string name, IList<ISearchService<TKey, TVersion, TSearchCriteria>> searchServices)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            // Keeps the caller's list reference, so services added to or removed from that list
            // later change subsequent searches.
            _underlyingSearchServices = searchServices ?? throw new ArgumentNullException(nameof(searchServices));
        }

        public IObservable<ArtifactId<TKey, TVersion>> Search(params TSearchCriteria[] searchCriteria)
        {
            if (searchCriteria == null)
            {
                return Observable.Empty<ArtifactId<TKey, TVersion>>();
            }

            // Stays null until some service returns a sequence; if the list is empty or every
            // service returns null, the method returns null.
            IObservable<ArtifactId<TKey, TVersion>> search = null;
            foreach (var searchService in _underlyingSearchServices)
            {
                var tmpSearch = searchService.Search(searchCriteria);
                if (tmpSearch == null)
                {
                    continue;
                }
                // Concat subscribes to the next sequence only after the previous one completes, so
                // results keep the order of the services.
                search = search == null ? tmpSearch : search.Concat(tmpSearch);
            }

            return search;
        }

        public bool WaitForInitialization
        {
            // True as soon as any one service waits for initialization.
            get { return _underlyingSearchServices.Any(p => p.WaitForInitialization); }
            set
            {
                foreach (var searchService in _underlyingSearchServices)
                {
                    searchService.WaitForInitialization = value;
                }
            }
        }

        public bool? IsSearchDatabaseInitialized => _underlyingSearchServices.All(p => p.IsSearchDatabaseInitialized.HasValue);
    }
}
