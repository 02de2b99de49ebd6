/*
 * Carries what the crawler extracts from a setup download: only its ETag.
 */
using Deployment.Repository.Setup;

namespace Deployment.Search.Setup.Internal
{
  public class SetupSearchPayload
  {
    internal string ETag { get; set; }
  }
}
