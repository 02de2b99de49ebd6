using System.Diagnostics.CodeAnalysis;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Supplies product specific web addresses for a setup version.
    /// </summary>
    public interface IProductHandler
    {
        /// <summary>
        /// Return the indivdual URL for release notes for the given setup version
        /// </summary>
        [SuppressMessage("Design", "CA1716:Identifiers should not match keywords", Justification = "Will change later")]
        string GetReleaseNotesUrl(ArtifactId<SetupKey, SetupVersion> id);

        /// <summary>
        /// Return the indivdual URL for teaser notes for the given setup version
        /// </summary>
        string GetTeaserNotesUrl(ArtifactId<SetupKey, SetupVersion> id);
    }
}
