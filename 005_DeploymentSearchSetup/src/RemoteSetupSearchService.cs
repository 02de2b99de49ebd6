/*
 * Forwards setup searches to the given repositories through the base class, registering no extra
 * JSON converters and using SetupHandler.Bare for artifacts.
 */
using Deployment.Repository.Setup;
using Deployment.Search.Setup.SearchCriteria;
using System.Collections.Generic;

namespace Deployment.Search.Setup;

public class RemoteSetupSearchService : RemoteSearchServiceBase<SetupKey, SetupVersion, SetupSearchCriteria>
{
  public RemoteSetupSearchService(IEnumerable<ISetupRepository> repositories)
    : base(repositories, new Newtonsoft.Json.JsonConverter[0])
  {
  }

  protected override Repository.IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler.Bare;
}
