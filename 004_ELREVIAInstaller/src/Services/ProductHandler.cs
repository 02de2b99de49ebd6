/*
 * Supplies note URLs for setup artifacts: release-notes requests return null, and teaser-notes
 * requests go to ReleaseNotesHelper, which probes the server.
 */
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Services
{
    public class ProductHandler : IProductHandler
    {
        public string GetReleaseNotesUrl(ArtifactId<SetupKey, SetupVersion> id)
        {
            return null;
        }

        public string GetTeaserNotesUrl(ArtifactId<SetupKey, SetupVersion> id)
        {
            return ReleaseNotesHelper.GetTeaserNotesUrl(id);
        }
    }
}
