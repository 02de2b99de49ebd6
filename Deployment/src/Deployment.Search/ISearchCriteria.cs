using Deployment.Repository;

namespace Deployment.Search;

/// <summary>
/// Search criteria of one artifact kind; they round-trip through a string dictionary (the command line reads a
/// JSON array of such dictionaries).
/// </summary>
public interface ISearchCriteria<TKey, TVersion>
{
    void MaterializeFromDictionary(IDictionary<string, string> parameters, IArtifactHandler<TKey, TVersion> artifactHandler);

    void SerializeToDictionary(IDictionary<string, string> parameters, IArtifactHandler<TKey, TVersion> artifactHandler);
}
