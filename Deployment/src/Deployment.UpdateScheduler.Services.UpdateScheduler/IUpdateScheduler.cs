using Microsoft.Extensions.Hosting;

namespace Deployment.UpdateScheduler.Services.UpdateScheduler;

/// <summary>
/// A hosted service that runs periodic jobs (update checks, search re-crawls) while the host runs.
/// </summary>
public interface IUpdateScheduler : IHostedService
{
    /// <summary>
    /// Runs <paramref name="job"/> once the scheduler has started and then each <paramref name="interval"/> after
    /// the last run ended; a failing run is logged. Disposing the result stops the job.
    /// </summary>
    IDisposable Schedule(TimeSpan interval, Func<CancellationToken, Task> job);
}
