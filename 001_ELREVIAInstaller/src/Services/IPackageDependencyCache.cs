using ELREVIA.Installer.Models.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Installation caches per additional root folder and add-on.
    /// </summary>
    public interface IPackageDependencyCache
    {
        AddOnInstallationCache GetAddOnInstallationCache(string? additionalRooFolder, PackageKey key);

        AddOnVersionInstallationCache? GetAddOnVersionInstallationCache(string? additionalRooFolder, PackageKey key, SemanticVersion? version);
    }
}
