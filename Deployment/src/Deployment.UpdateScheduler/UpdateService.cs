using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Deployment.Common;
using Deployment.Repository;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Logging;

namespace Deployment.UpdateScheduler;

/// <summary>
/// Watches repositories for versions newer than a baseline.
/// </summary>
public interface IUpdateService<TKey, TVersion> : IDisposable
{
    /// <summary>
    /// An empty baseline for the repository; add the ids whose updates are wanted.
    /// </summary>
    ICollection<ArtifactId<TKey, TVersion>> CreateUpdateBaseline(IRepository<TKey, TVersion> repository);

    /// <summary>
    /// Each version of a baseline key that is newer than the newest baseline version of that key, once. The
    /// repository is checked on subscription, on each scheduled check and on <see cref="ForceCheckNow"/>;
    /// a failed check is logged and reports nothing.
    /// </summary>
    IObservable<ArtifactId<TKey, TVersion>> ObserveUpdates(IRepository<TKey, TVersion> repository, ICollection<ArtifactId<TKey, TVersion>> baseline);

    void ForceCheckNow(IRepository<TKey, TVersion> repository);
}

public sealed class UpdateService<TKey, TVersion> : IUpdateService<TKey, TVersion>
{
    private readonly IEnvironment _environment;
    private readonly Subject<IRepository<TKey, TVersion>?> _checks = new();
    private readonly IDisposable _schedule;

    /// <summary>
    /// Checks all observed repositories every <paramref name="interval"/> through the scheduler.
    /// </summary>
    public UpdateService(IEnvironment environment, IUpdateScheduler scheduler, TimeSpan interval)
    {
        _environment = environment;
        _schedule = scheduler.Schedule(interval, _ =>
        {
            _checks.OnNext(null);
            return Task.CompletedTask;
        });
    }

    public ICollection<ArtifactId<TKey, TVersion>> CreateUpdateBaseline(IRepository<TKey, TVersion> repository) =>
        new List<ArtifactId<TKey, TVersion>>();

    public IObservable<ArtifactId<TKey, TVersion>> ObserveUpdates(IRepository<TKey, TVersion> repository, ICollection<ArtifactId<TKey, TVersion>> baseline)
    {
        var handler = repository.ArtifactHandler;
        var newest = baseline
            .GroupBy(id => id.Key, new KeyEqualityComparer<TKey, TVersion>(handler))
            .Select(group => group.MaxBy(id => id.Version, handler.VersionComparer)!)
            .ToList();
        return Observable.Defer(() =>
        {
            var reported = new HashSet<ArtifactId<TKey, TVersion>>(new ArtifactIdEqualityComparer<TKey, TVersion>(handler));
            return Observable.Return(Unit.Default)
                .Concat(_checks.Where(r => r == null || r == repository).Select(_ => Unit.Default))
                .Select(_ => newest.ToObservable()
                    .SelectMany(baseId => repository.EnumerateVersions(baseId.Key)
                        .Where(id => handler.VersionComparer.Compare(id.Version, baseId.Version) > 0))
                    .Catch((Exception e) =>
                    {
                        _environment.Logger.LogWarning(e, "The update check of repository {Name} failed.", repository.Name);
                        return Observable.Empty<ArtifactId<TKey, TVersion>>();
                    }))
                .Concat()
                .Where(reported.Add);
        });
    }

    public void ForceCheckNow(IRepository<TKey, TVersion> repository) => _checks.OnNext(repository);

    public void Dispose()
    {
        _schedule.Dispose();
        _checks.OnCompleted();
    }
}
