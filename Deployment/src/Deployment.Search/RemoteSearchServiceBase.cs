using System.Net.Http;
using System.Reactive.Linq;
using System.Text;
using Deployment.Repository;
using Newtonsoft.Json;

namespace Deployment.Search;

/// <summary>
/// Asks a search server about each repository: POST {SearchAddress}/{repository name}/search with the criteria
/// as a JSON array; the answer is a JSON array of {Key, Version}. Criteria and ids are written with Newtonsoft
/// and the given converters.
/// </summary>
public abstract class RemoteSearchServiceBase<TKey, TVersion, TSearchCriteria> : ISearchService<TKey, TVersion, TSearchCriteria>
    where TSearchCriteria : ISearchCriteria<TKey, TVersion>
{
    private readonly IReadOnlyList<IRepository<TKey, TVersion>> _repositories;
    private readonly JsonConverter[] _converters;

    protected RemoteSearchServiceBase(IEnumerable<IRepository<TKey, TVersion>> repositories, IEnumerable<JsonConverter> converters)
    {
        _repositories = repositories?.ToList() ?? throw new ArgumentNullException(nameof(repositories));
        _converters = converters?.ToArray() ?? throw new ArgumentNullException(nameof(converters));
    }

    protected abstract IArtifactHandler<TKey, TVersion> ArtifactHandler { get; }

    /// <summary>
    /// The search server's address, set by the creator of the service.
    /// </summary>
    public Uri? SearchAddress { get; set; }

    /// <summary>
    /// The server's index is always ready, so there is nothing to wait for.
    /// </summary>
    public bool WaitForInitialization { get; set; }

    public bool? IsSearchDatabaseInitialized => true;

    public IObservable<ArtifactId<TKey, TVersion>> Search(params TSearchCriteria[] searchCriteria) =>
        Observable.FromAsync(async cancellationToken =>
        {
            var address = SearchAddress ?? throw new InvalidOperationException("No search server address is set.");
            var body = JsonConvert.SerializeObject(searchCriteria, _converters);
            var result = new List<ArtifactId<TKey, TVersion>>();
            foreach (var repository in _repositories)
            {
                var client = repository.Environment.GetHttpClient(address);
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(new Uri(address, $"{Uri.EscapeDataString(repository.Name)}/search"), content, cancellationToken)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                result.AddRange(JsonConvert.DeserializeObject<List<ArtifactId<TKey, TVersion>>>(json, _converters) ?? []);
            }
            return result.Distinct(new ArtifactIdEqualityComparer<TKey, TVersion>(ArtifactHandler)).ToList();
        }).SelectMany(ids => ids);
}
