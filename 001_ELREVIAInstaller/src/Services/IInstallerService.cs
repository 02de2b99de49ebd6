/*
 * Declares the installer service behind the command line: it matches installations to a project's
 * required types and plug-ins, checks and creates installations for a product on a channel, and
 * installs add-on packages into an installation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Finds installations for a project and creates installations or installs add-ons into them.
    /// </summary>
    public interface IInstallerService
    {
        IEnumerable<IInstallation> GetMatchingInstallations(IEnumerable<GuidAndVersion> typeGuids, IEnumerable<GuidAndVersion> requiredPlugins);

        /// <summary>
        /// Overload that takes entries which can be marked as ignorable, in place of plain GUID and
        /// version pairs.
        /// </summary>
        IEnumerable<IInstallation> GetMatchingInstallations(IEnumerable<IgnorableGuidAndVersion> typeGuids, IEnumerable<IgnorableGuidAndVersion> requiredPlugins);

        Task<bool> CanCreateInstallationAsync(IProductId productId, string channel);

        Task CreateNewSuitableInstallationAsync(NewInstallationParameter parameter);

        Task CreateFixedInstallationAsync(FixedInstallationParameter parameter);

        Task<bool> InstallPackages(Installation installation, List<PackageInfo> packageInfos, string addOnChannel, CancellationToken cancellationToken);
    }
}
