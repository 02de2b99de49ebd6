/*
 * Checks one installation against search text and returns a SearchResult; a cancellation token can
 * stop the check. The three constants are text labels for search fields.
 */
using System.Threading;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services.InstallationSearch
{
    public interface IInstallationSearchService
    {
        public const string InstallationName = "Installation Name";
        
        public const string Version = "Version";
        
        public const string PackageName = "Package Name";
        
        SearchResult IsMatchingInstallation(Installation installation, string searchText, CancellationToken cancellationToken);
    }
}
