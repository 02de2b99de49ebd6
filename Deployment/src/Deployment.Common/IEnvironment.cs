using System.IO.Abstractions;
using Microsoft.Extensions.Logging;

namespace Deployment.Common;

/// <summary>
/// The ambient services of all framework I/O: file system, logging and HTTP clients.
/// </summary>
public interface IEnvironment
{
    IFileSystem FileSystem { get; }

    ILogger Logger { get; }

    /// <summary>
    /// Returns an HTTP client for the base address; implementations may cache one per address.
    /// </summary>
    HttpClient GetHttpClient(Uri baseAddress);
}
