using System.Collections.Generic;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Brings the package manager of installations up to the newest package manager package.
    /// </summary>
    public interface IPackageManagerSelfUpdater
    {
        IAsyncEnumerable<(Installation installation, Task<bool> whenFinished)> UpdatePackageManager(params Installation[] installations);

        Task<(ArtifactId<PackageKey, SemanticVersion> packageId, string channel)> GetNewestPackageManagerPackage(IInstallationInfo installation);
    }
}
