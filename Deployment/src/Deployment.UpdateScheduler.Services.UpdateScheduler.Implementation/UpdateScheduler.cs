/*
 * Runs periodic jobs while the host is started. Each Job owns a loop that awaits its work, logs a
 * failure not caused by cancellation, waits the interval and repeats. The scheduler's job list
 * also serves as the lock that Job.Dispose takes, so scheduling, starting, stopping and removal
 * are serialized. Jobs scheduled before StartAsync wait in the list, while later ones start at
 * once, and StopAsync returns a task that completes when every current run has ended.
 */
using Microsoft.Extensions.Logging;

namespace Deployment.UpdateScheduler.Services.UpdateScheduler.Implementation;

public sealed class UpdateScheduler : IUpdateScheduler
{
    private readonly ILogger<UpdateScheduler> _logger;
    private readonly List<Job> _jobs = new();
    private bool _started;

    public UpdateScheduler(ILogger<UpdateScheduler> logger)
    {
        _logger = logger;
    }

    public IDisposable Schedule(TimeSpan interval, Func<CancellationToken, Task> job)
    {
        var entry = new Job(this, interval, job);
        lock (_jobs)
        {
            _jobs.Add(entry);
            if (_started)
            {
                entry.Start();
            }
        }
        return entry;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        lock (_jobs)
        {
            _started = true;
            _jobs.ForEach(job => job.Start());
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the jobs and waits for runs in progress to end.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        lock (_jobs)
        {
            _started = false;
            // The run tasks are collected inside the lock so Dispose cannot remove a job during
            // enumeration; the caller awaits the combined task outside the lock.
            return Task.WhenAll(_jobs.Select(job => job.Stop()));
        }
    }

    private sealed class Job : IDisposable
    {
        private readonly UpdateScheduler _owner;
        private readonly TimeSpan _interval;
        private readonly Func<CancellationToken, Task> _work;
        private CancellationTokenSource? _cancellation;
        private Task _running = Task.CompletedTask;

        public Job(UpdateScheduler owner, TimeSpan interval, Func<CancellationToken, Task> work)
        {
            _owner = owner;
            _interval = interval;
            _work = work;
        }

        public void Start()
        {
            _cancellation = new CancellationTokenSource();
            _running = RunAsync(_cancellation.Token);
        }

        public Task Stop()
        {
            _cancellation?.Cancel();
            // Clearing the source makes a second Stop, such as Dispose after StopAsync, only
            // return the already finishing run task.
            _cancellation = null;
            return _running;
        }

        public void Dispose()
        {
            lock (_owner._jobs)
            {
                _owner._jobs.Remove(this);
                Stop();
            }
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            // Yielding first makes Start return before the first run, so the job's work is not run
            // synchronously while the scheduler's lock is held.
            await Task.Yield();
            try
            {
                while (true)
                {
                    try
                    {
                        // Failures are logged and the loop goes on; once cancellation is requested
                        // the filter lets the exception leave the loop instead.
                        await _work(cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!cancellationToken.IsCancellationRequested)
                    {
                        _owner._logger.LogError(e, "A scheduled job failed.");
                    }
                    // The delay begins after the run ends, so starts are spaced by interval plus
                    // run time; cancelling throws an OperationCanceledException that the outer
                    // catch swallows, so the run task completes normally.
                    await Task.Delay(_interval, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
