namespace Deployment.Repository.Setup;

public interface ISetupRepository : IRepository<SetupKey, SetupVersion>
{
    SetupHandler SetupHandler { get; }
}

/// <summary>
/// The setup repositories the local setup search indexes.
/// </summary>
public interface ISetupRepositoryCollection : IEnumerable<ISetupRepository>
{
}
