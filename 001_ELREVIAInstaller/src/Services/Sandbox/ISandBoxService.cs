using System;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using Deployment.Repository.Package;

namespace ELREVIA.Installer.Services.Sandbox
{
    /// <summary>
    /// Creates, copies and renames sandbox installations and checks whether packages can run in a
    /// sandbox.
    /// </summary>
    public interface ISandBoxService
    {
        /// <summary>
        /// Creates a sandbox from the installation in targetDir; on failure, message holds the
        /// reason.
        /// </summary>
        bool CreateSandbox(Installation installation, string targetDir, out string message,
            IProgress<SandBoxProgressInfo> progress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Copies the repositories into the sandbox; supportsRelativePaths decides whether the
        /// locations are stored as relative paths.
        /// </summary>
        void CopyRepositories(string sandBoxRoot, Installation installation, bool supportsRelativePaths, CancellationToken cancellationToken, IProgress<SandBoxProgressInfo> progress = null);

        bool CopySandbox(Installation installation, string targetDir, out string message,
            IProgress<SandBoxProgressInfo> progress = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Rewrites the repository locations of the installation; isRelative tells whether they are
        /// relative now.
        /// </summary>
        bool RewriteRepositoryLocationsFile(Installation installation, out bool isRelative);

        /// <summary>
        /// Checks whether the package is on the list of packages that support relative paths.
        /// </summary>
        bool RelativePathPackageListContainsPackage(PackageId packageId);

        bool SupportsRelativePaths(Installation installation);

        /// <summary>
        /// Renames the sandbox folder at targetDir to newName.
        /// </summary>
        void RenameSandbox(string targetDir, string newName);

        /// <summary>
        /// Fetches the newest available versions of the services and prerequisites and puts them in the target directory
        /// </summary>
        Task<string> DownloadNewestPrerequisitesAsync(string targetDir, string channel = null, IRepositoryProgress progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Downloads all packages for the installation into a target folder.
        /// With the currentInfo those packages can then be installed.
        /// The currentInfo it is expected to be the one, the packages will be installed on.
        /// </summary>
        /// <param name="sandBoxDir">Target directory where the packages will be downloaded, then can't be installed yet.</param>
        /// <returns>directory where the packages will end up</returns>
        Task<string> DownloadPrerequisitesForSandboxAsync(string sandBoxDir, string channel = null, IRepositoryProgress progress = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Checks whether the add-on may be installed in a sandbox; isTargetSandbox is set when the
        /// target is a sandbox that does not exist yet.
        /// </summary>
        Task<bool> AddOnIsSandboxCompliant(AddOn addOn, IInstallationInfo info, bool isTargetSandbox = false);

        Task<bool> PackageIsSandboxCompliant(PackageInfo packageInfo, IInstallationInfo info);


        /// <summary>
        /// Checks the sandbox path for prerequisites of this or the same version.
        /// </summary>
        bool PrerequisitesOrSameVersionAlreadyInstalled(string sandboxPath);

        /// <summary>
        /// Checks whether a gateway is already installed at the sandbox path.
        /// </summary>
        bool GatewayAlreadyInstalled(string sandboxPath);

        /// <summary>
        /// Check if the installation can run a conversion to a sandbox installation. 
        /// This check should be used before conversion is actually executed.
        /// </summary>
        bool CanConvert(IInstallationInfo info);
    }
}
