/*
 * Defines the repository error types; both specific exceptions derive from RepositoryException, so
 * one catch of it also covers missing artifacts and failed downloads.
 */
namespace Deployment.Repository;

public class RepositoryException : Exception
{
    public RepositoryException(string message) : base(message)
    {
    }

    public RepositoryException(string message, Exception? innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// The repository holds no artifact with the requested key and version.
/// </summary>
public class RepositoryNoSuchArtifactException : RepositoryException
{
    /// <summary>
    /// StorageRepository throws this when no listed version equals the requested one, or when a
    /// listed file is gone by the time it is opened.
    /// </summary>
    public RepositoryNoSuchArtifactException(string message) : base(message)
    {
    }
}

public class RepositoryDownloadException : RepositoryException
{
    public RepositoryDownloadException(string message, Exception? innerException) : base(message, innerException)
    {
    }
}
