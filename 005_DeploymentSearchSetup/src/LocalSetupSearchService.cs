/*
 * Serves setup searches for one named repository from the local database filled by
 * LocalSetupSearchCrawler, with SetupHandler.Bare handling setup keys and versions.
 */
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.Internal;
using Deployment.Search.Setup.SearchCriteria;

namespace Deployment.Search.Setup;

public class LocalSetupSearchService : LocalSearchServiceBase<SetupKey, SetupVersion, SetupSearchCriteria,
    SetupSearchPayload, SetupSearchDbContext>
{
  public LocalSetupSearchService(string repositoryName, LocalSetupSearchCrawler crawler)
    : base(repositoryName, crawler)
  {
  }

  protected override IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler.Bare;
}
