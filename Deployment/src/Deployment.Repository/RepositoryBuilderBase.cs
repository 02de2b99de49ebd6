using Deployment.Common;
using Deployment.Storage;
using Microsoft.Extensions.Configuration;

namespace Deployment.Repository;

/// <summary>
/// Builds one repository per child of the configuration's "Repositories" section; the child's name is the
/// repository name and its "Storage" section configures the storage.
/// </summary>
public abstract class RepositoryBuilderBase<TKey, TVersion, TRepository> where TRepository : IRepository<TKey, TVersion>
{
    private readonly IConfiguration _configuration;
    private readonly StorageBuilder _storages;

    protected RepositoryBuilderBase(IConfiguration configuration, IEnvironment environment)
    {
        _configuration = configuration;
        Environment = environment;
        _storages = new StorageBuilder(environment);
    }

    protected IEnvironment Environment { get; }

    public RepositoryBuilderBase<TKey, TVersion, TRepository> ConfigureStorages(Action<StorageBuilder> configure)
    {
        configure(_storages);
        return this;
    }

    /// <exception cref="RepositoryException">A storage type is unknown or a required setting is missing.</exception>
    public Task<ICollection<TRepository>> BuildAsync()
    {
        ICollection<TRepository> repositories = new List<TRepository>();
        foreach (var section in _configuration.GetSection("Repositories").GetChildren())
        {
            var storage = _storages.Build(section.GetSection("Storage"));
            repositories.Add(CreateRepository(section.Key, storage));
        }
        return Task.FromResult(repositories);
    }

    protected abstract TRepository CreateRepository(string name, IStorage storage);
}
