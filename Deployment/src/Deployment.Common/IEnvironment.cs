using System.IO.Abstractions;
using System.Reactive.Concurrency;
using Microsoft.Extensions.Logging;

namespace Deployment.Common;

/// <summary>
/// The ambient services of all framework I/O: file system, logging, Rx scheduling and HTTP clients.
/// </summary>
public interface IEnvironment
{
    IFileSystem FileSystem { get; }

    ILogger Logger { get; }

    IScheduler Scheduler { get; }

    /// <summary>
    /// Returns an HTTP client for the base address; implementations may cache one per address.
    /// </summary>
    HttpClient GetHttpClient(Uri baseAddress);

    /// <summary>
    /// Applies the environment's settings (headers, timeouts) to a client created elsewhere.
    /// </summary>
    void ConfigureHttpClient(HttpClient httpClient);
}
