/*
 * Crawls setup repositories into the local search database. The base class runs the crawl with the
 * repository collection, options, context provider and optional update scheduler, labelled
 * "setup", and asks GetPayloadAsync for each payload that PutRootEntity then stores.
 */
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.Internal;
using Deployment.Search.Setup.SearchCriteria;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;

namespace Deployment.Search.Setup;

public class LocalSetupSearchCrawler : LocalSearchCrawlerBase<ISetupRepository, ISetupRepositoryCollection, SetupKey, SetupVersion,
    SetupSearchCriteria, SetupSearchPayload, SetupSearchDbContext, SetupSearchDbContextProvider>
{
  public LocalSetupSearchCrawler(ISetupRepositoryCollection repositoryCollection, IOptions<LocalSearchCrawlerOptions> options,
      SetupSearchDbContextProvider dbContextProvider, Common.IEnvironment environment, IUpdateScheduler updateScheduler = null)
    : base(repositoryCollection, options, dbContextProvider, environment, updateScheduler, "setup")
  {
  }

  protected override IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler.Bare;

  protected override async Task<SetupSearchPayload> GetPayloadAsync(ISetupRepository repository, SetupKey key, SetupVersion version,
      string? etag, CancellationToken cancellationToken)
  {
    // The download is disposed when the method ends; only its ETag is kept.
    using var download = await repository.GetContentAsync(key, version, etag, null, cancellationToken);
    // A null download yields a null payload instead of an exception.
    if (download == null)
    {
      return null;
    }

    return new SetupSearchPayload()
    {
      ETag = download.ETag,
    };
  }
}
