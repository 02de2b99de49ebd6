using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Api.Models;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>
/// Builds download and install tasks for packages. Each call returns tasks for the caller to run;
/// the semaphores passed in are shared so that parallel downloads and installs stay within their
/// limits.
/// </summary>
public interface IInstallationTaskProvider
{
    /// <summary>
    /// Get download task
    /// </summary>
    /// <param name="channel">The channel to pass to the download task</param>
    /// <param name="packages">The packages the download task should download</param>
    /// <param name="targetFolder">The folder to download the packages to</param>
    /// <returns>A download task</returns>
    ObservableTask DownloadPackages(string channel, PackageInfo[] packages, string targetFolder);

    /// <summary>
    /// Installs already downloaded packages into the target installation for the given profiles.
    /// The environment variables file is a path, passed on as given.
    /// </summary>
    ObservableTask InstallPackages(PackageInfo[] packages, IInstallationInfo target, IEnumerable<string> targetProfiles, string userEnvironmentVariablesFile);

    /// <summary>
    /// Sets up a download and install task for given package.
    /// </summary>
    /// <param name="channel">The channel of the given package</param>
    /// <param name="packageInfo">The package that will be downloaded and installed</param>
    /// <param name="targetInstallation">The installation for the target of which the package will be installed</param>
    /// <param name="targetProfiles">The profiles to use for the package installation</param>
    /// <param name="downloadSemaphore">The download semaphore to use for limited parallel tasks</param>
    /// <param name="installSemaphore">The install semaphore to use for limited parallel tasks</param>
    /// <param name="userEnvironmentVariablesFile">Path to a file containing user defined environment variables.</param>
    /// <returns>One download and one install task</returns>
    (ObservableTask downloadTask, ObservableTask installTask) DownloadAndInstallPackage(
        string channel,
        PackageInfo packageInfo,
        Installation targetInstallation,
        IEnumerable<string> targetProfiles,
        SemaphoreSlim downloadSemaphore,
        SemaphoreSlim installSemaphore,
        string userEnvironmentVariablesFile);

    /// <summary>
    /// Resolves all dependencies for update packages and sets up a observable task
    /// </summary>
    /// <param name="target">Target installation that will be updated</param>
    /// <param name="packages">Packages that will be target of the update task</param>
    /// <param name="channel">A given channel that will be used to search packages, the channel will be overwritten with the given value on the provided package infos if present. Leave empty to use the present update channel in package infos</param>
    /// <returns>Dependency resolution task</returns>
    ObservableTask ResolveAllDependencies(Installation target, IList<PackageInfo> packages, ILocalPackageHandler packageHandler, string channel = null);

    /// <summary>
    /// Resolves all dependencies for update packages
    /// </summary>
    /// <param name="target">Target installation that will be updated</param>
    /// <param name="packages">Packages that will be target of the update task</param>
    /// <param name="progress">Report progress</param>
    /// <param name="channel">
    /// A given channel that will be used to search packages, 
    /// the channel will be overwritten with the given value on the provided package infos if present. 
    /// Leave empty to use the present update channel in package infos
    /// </param>
    /// <param name="cancellationToken">To cancel dependency resolution</param>
    /// <returns>Task that resolves all dependencies</returns>
    Task<bool> ResolveAllDependenciesTask(Installation target, IList<PackageInfo> packages, ILocalPackageHandler packageHandler, IRepositoryProgress progress, string channel, CancellationToken cancellationToken);
}
