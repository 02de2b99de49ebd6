using Deployment.Common;
using Deployment.Repository;
using Microsoft.Extensions.Configuration;

namespace Deployment.Storage;

/// <summary>
/// Creates storages from configuration sections by their "Type"; each Use* extension adds one kind.
/// </summary>
public class StorageBuilder
{
    private readonly Dictionary<string, Func<IConfigurationSection, IStorage>> _kinds = new(StringComparer.OrdinalIgnoreCase);

    public StorageBuilder(IEnvironment environment)
    {
        Environment = environment;
    }

    public IEnvironment Environment { get; }

    public StorageBuilder Add(string type, Func<IConfigurationSection, IStorage> create)
    {
        _kinds[type] = create;
        return this;
    }

    /// <exception cref="RepositoryException">The section names no registered type.</exception>
    public IStorage Build(IConfigurationSection configuration)
    {
        var type = configuration["Type"];
        return type != null && _kinds.TryGetValue(type, out var create)
            ? create(configuration)
            : throw new RepositoryException($"Unknown storage type '{type}' at {configuration.Path}.");
    }

    /// <summary>
    /// A required setting of a storage section.
    /// </summary>
    public static string Required(IConfigurationSection configuration, string name) =>
        configuration[name] is { Length: > 0 } value ? value : throw new RepositoryException($"{configuration.Path}:{name} is not set.");
}
