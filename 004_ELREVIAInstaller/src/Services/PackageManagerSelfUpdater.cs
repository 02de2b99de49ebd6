/*
 * Finds, for each installation, the newest package-manager package whose manifest allows a
 * self-update. It compares local packages in a PackageManager folder beside this assembly with
 * versions in the "Releases" repository channel. For installations whose installed package manager
 * is older, it runs a bundled x86 or x64 self-updater process. UpdatePackageManager drives the
 * flow: GetNewestPackageManagerPackage picks a version and channel, RetrievePackageFile turns that
 * into a file path, and UpdatePackageManagerInternal runs the updater on a thread-pool task.
 * Results are streamed as installation/task pairs, and each task's bool reports whether that
 * update succeeded.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.Services;

public sealed class PackageManagerSelfUpdater : IPackageManagerSelfUpdater
{
    /// <summary>
    /// Looked up under both the x86 and x64 subfolders of the assembly directory.
    /// </summary>
    private const string PackageManagerSelfUpdaterExecutable = "PackageManagerSelfUpdater.exe";

    /// <summary>
    /// Key of the package-manager package, used for both local and repository lookups.
    /// </summary>
    private static readonly Guid Guid_PackageManagerPackage = new("d7f04bac-d3d4-441a-a18e-efe106654794");

    private readonly IShellService _shellService;
    private readonly IPackageManagerService _packageManagerService;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly ILocalPackageHandler _localPackageHandler;
    private readonly ILogger _logger;
    private readonly string _localPackageManagerDirectory;
    private readonly string _selfUpdaterPathX86;
    private readonly string _selfUpdaterPathX64;

    public PackageManagerSelfUpdater(
        IShellService shellService,
        IPackageManagerService packageManager,
        IPackageRepositoryProvider packageRepositoryProvider,
        ILocalPackageHandler localPackageHandler,
        ILogger<PackageManagerService> logger)
    {
        this._shellService = shellService;
        this._packageManagerService = packageManager;
        this._packageRepositoryProvider = packageRepositoryProvider;
        this._localPackageHandler = localPackageHandler;
        this._logger = logger;
        // All three paths are rooted at the directory of this assembly's file, for example
        // <dir>\PackageManager and <dir>\x64\PackageManagerSelfUpdater.exe.
        var assemblyLocation = Path.GetDirectoryName(typeof(PackageManagerSelfUpdater).Assembly.Location);
        this._localPackageManagerDirectory = Path.Combine(assemblyLocation, "PackageManager");
        this._selfUpdaterPathX86 = Path.Combine(assemblyLocation, "x86", PackageManagerSelfUpdaterExecutable);
        this._selfUpdaterPathX64 = Path.Combine(assemblyLocation, "x64", PackageManagerSelfUpdaterExecutable);
    }

    /// <summary>
    /// Lazy async stream: each installation is only checked when the caller asks for the next item.
    /// Installations get no item when no version is found, the installed one is not older, or a
    /// blocking process runs. A null package path stops the enumeration, so later installations are
    /// not processed.
    /// </summary>
    public async IAsyncEnumerable<(Installation installation, Task<bool> whenFinished)> UpdatePackageManager(
        params Installation[] installations)
    {
        // Caches retrieved package paths by version for this enumeration only, so installations
        // sharing a newest version download or resolve it once.
        var packagePaths = new Dictionary<SemanticVersion, string>();
        foreach (var installation in installations)
        {
            (var newestVersion, string channel) =
                await GetNewestPackageManagerPackage(installation.Info).ConfigureAwait(false);
            if (newestVersion != null)
            {
                // The installed version comes from the PE version of the installation's
                // package-manager executable, converted to a SemanticVersion through its string
                // form.
                var installedPmVersion = new SemanticVersion(IOUtils.GetPEVersion(installation.Info.PackageManagerPath()).ToString());

                // Only a strictly newer package triggers an update; an equal version is skipped.
                if (newestVersion.Version > installedPmVersion)
                {
                    // The newest compatible version can differ per installation, so the package is
                    // retrieved once for each version.
                    if (!packagePaths.TryGetValue(newestVersion.Version, out var packagePath))
                    {
                        packagePath = packagePaths[newestVersion.Version] = await this.RetrievePackageFile(newestVersion, channel).ConfigureAwait(false);
                    }

                    if (packagePath != null)
                    {
                        // A running package manager for this installation blocks the update; the
                        // names of the processes found are logged.
                        if (this._packageManagerService.IsRunning(installation, out var processes))
                        {
                            var failureContent = new StringBuilder();
                            failureContent.AppendLine(
                                $"Failed to update Package manager for installation '{installation.Info.RootDirectory}'.");
                            failureContent.AppendLine(string.Empty);
                            foreach ((string name, _) in processes)
                            {
                                failureContent.AppendLine($"Process '{name}' is blocking the update.");
                            }

                            this._logger.LogError(failureContent.ToString());
                            // No task is yielded for this installation, so the caller sees no
                            // entry for it.
                            continue;
                        }

                        // Runs on the thread pool so the yield does not wait for the updater; the
                        // caller awaits the task for the result.
                        var updateTask = Task.Run(() => this.UpdatePackageManagerInternal(installation.Info, packagePath));
                        yield return (installation, updateTask);
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Local packages are checked first, then "Releases". A version wins only if its manifest
    /// passes IsSelfUpdateSupportedFor. Because repository versions are compared with &gt;=, an
    /// equal version in Releases replaces a local one and sets the channel.
    /// </summary>
    public async Task<(ArtifactId<PackageKey, SemanticVersion> packageId, string channel)>
        GetNewestPackageManagerPackage(IInstallationInfo installation)
    {
        var packageKeyPM = new PackageKey { Id = Guid_PackageManagerPackage };

        SemanticVersion newestVersion = null;
        string channelOfNewestVersion = null;

        // The scan must run before GetLocalVersions. It sits outside the try, so its exceptions
        // reach the caller.
        await this._localPackageHandler.ScanLocalPackages(this._localPackageManagerDirectory);
        try
        {
            var localVersions = this._localPackageHandler.GetLocalVersions(packageKeyPM);
            foreach (var version in localVersions)
            {
                var localPackagePath = this._localPackageHandler.GetLocalPackagePath(version);
                var localManifest = this._localPackageHandler.GetLocalPackageManifest(localPackagePath);
                if (localManifest != null &&
                    this.IsSelfUpdateSupportedFor(installation, localManifest.RequiredInstallerVersion) &&
                    version.Version >= newestVersion)
                {
                    newestVersion = version.Version;
                }
            }
        }
        catch
        {
        }

        try
        {
            // If no "Releases" channel is available, versions is null and only local results
            // count.
            var channel = this._packageRepositoryProvider["Releases"];
            var versions = channel?.EnumerateVersions(packageKeyPM);
            if (versions != null)
            {
                await foreach (var packageManagerVersion in versions.ToAsyncEnumerable())
                {
                    var manifest = await this._packageRepositoryProvider.GetAddOn(
                        this._packageRepositoryProvider["Releases"],
                        packageManagerVersion.Key, packageManagerVersion.Version);
                    if (manifest != null &&
                        this.IsSelfUpdateSupportedFor(installation, manifest.RequiredInstallerVersion) &&
                        packageManagerVersion.Version >= newestVersion)
                    {
                        newestVersion = packageManagerVersion.Version;
                        channelOfNewestVersion = "Releases";
                    }
                }
            }
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to get newest package manager package from channel");
        }

        // The caller checks the first element for null to skip the installation.
        if (newestVersion == null)
        {
            return (null, null);
        }
        
        // A null channel here means the winning version came from the local folder.
        return (new PackageId(packageKeyPM, newestVersion), channelOfNewestVersion);
    }

    /// <summary>
    /// A null channel resolves the path through the local package handler; any other channel
    /// fetches the package from the repository. On an exception it logs and returns null, which
    /// makes UpdatePackageManager stop.
    /// </summary>
    private async Task<string> RetrievePackageFile(
        ArtifactId<PackageKey, SemanticVersion> packageId,
        string channel)
    {
        try
        {
            if (channel == null)
            {
                return this._localPackageHandler.GetLocalPackagePath(packageId);
            }

            return await this._packageRepositoryProvider.GetPackage(this._packageRepositoryProvider[channel],
                packageId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to get package");
        }

        return null;
    }

    /// <summary>
    /// Requires a modular product and an installed package-manager version at least the version the
    /// package manifest requires.
    /// </summary>
    private bool IsSelfUpdateSupportedFor(IInstallationInfo installation, SemanticVersion requiredInstallerVersion)
    {
        return installation.ProductId.IsModular &&
               installation.GetPackageManagerVersion() >= requiredInstallerVersion;
    }

    private async Task<bool> UpdatePackageManagerInternal(IInstallationInfo info, string packageManagerPackagePath)
    {
        // A Bit value of 64 selects the x64 updater; any other value selects x86.
        var executablePath = info.ProductId.Bit == 64 ? this._selfUpdaterPathX64 : this._selfUpdaterPathX86;
        if (!File.Exists(executablePath))
        {
            this._logger.LogError($"No self-updater executable at '{executablePath}', target installation: '{info.AdditionalRootDirectory}'.");
            return false;
        }

        // An empty verb keeps the default start behavior when already elevated.
        var startVerb = string.Empty;
        if (!this._shellService.IsElevated())
        {
            // If the current process is not elevated (no administrator / root), request
            // administrator privileges from the OS (on Windows)
            startVerb = "runas";
        }

        // The updater gets two quoted arguments: the package file, then the installation root. Its
        // streams are redirected so stderr can be read and answers written to stdin.
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = $"\"{packageManagerPackagePath}\" \"{info.RootDirectory}\"",
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            Verb = startVerb
        };

        var updateProcess = new Process { StartInfo = startInfo };

        // Answers 'N' on the updater's stdin for each output line it sends.
        void DataReceivedHandler(object sender, DataReceivedEventArgs e)
        {
            updateProcess.StandardInput.Write('N');
        }

        try
        {
            updateProcess.OutputDataReceived += DataReceivedHandler;
            // The exit code from RunProcess is used only after stderr has been read to its end.
            var exitCode = this._shellService.RunProcess(updateProcess);

            string error = await updateProcess.StandardError.ReadToEndAsync().ConfigureAwait(false);
            // Any stderr text counts as failure, even with exit code 0. The exception is caught
            // below, logged, and false is returned.
            if (!string.IsNullOrEmpty(error))
            {
                throw new OperationCanceledException(error);
            }

            return exitCode == 0;
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "PackageManager update failed for location '" + info.AdditionalRootDirectory + "'");
            return false;
        }
        finally
        {
            // Detaches the handler whether the run succeeded or failed.
            updateProcess.OutputDataReceived -= DataReceivedHandler;
        }
    }
}
