using ELREVIA.Installer.Extensions;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Models.VersionedDependency;
using ELREVIA.Installer.Services;
using Deployment.Repository.Package;
using IPackageRepository = Deployment.Repository.Package.IPackageRepository;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Provides simple methods for scheduling the installation of add-ons
    /// </summary>
    public sealed class InstallationTaskProvider : IInstallationTaskProvider
    {
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly IPackageManagerService _packageManagerService;
        private readonly IDialogService _dialogService;
        private readonly IPackageDBContext _packageDBContext;
        private readonly ICustomization _customization;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="addOnRepositoryProvider">Repository provider instance</param>
        /// <param name="packageManagerService">Package manager service instance</param>
        public InstallationTaskProvider(IPackageRepositoryProvider addOnRepositoryProvider, IPackageManagerService packageManagerService, IDialogService dialogService, IPackageDBContext packageDBContext, ICustomization customization)
        {
            _packageRepositoryProvider = addOnRepositoryProvider;
            _packageManagerService = packageManagerService;
            _dialogService = dialogService;
            _packageDBContext = packageDBContext;
            _customization = customization;
        }

        /// <summary>
        /// Create a new task to download the given add-ons
        /// </summary>
        /// <param name="packages">The add-ons to download</param>
        /// <param name="targetFolder">An optional target folder, or null to use repository user cache</param>
        /// <returns>A task to download the given add-ons</returns>
        public ObservableTask DownloadPackages(string channel, PackageInfo[] packages, string targetFolder)
        {
            var downloadTask = new ObservableTask(Resources.TaskName_DownloadPackages);
            downloadTask.Task = RunTask(() => DownloadPackagesTask(channel, packages, targetFolder, downloadTask), downloadTask);
            return downloadTask;
        }

        /// <summary>
        /// Create a new task to install the given add-ons
        /// </summary>
        /// <param name="packages">The add-ons to install</param>
        /// <param name="target">The target installation</param>
        /// <param name="targetProfiles">List of name of user profiles on the target system, where the add-on should be installed instead of installing for all users.
        /// When empty or null, add-on is installed for all user profiles.</param>
        /// <param name="userEnvironmentVariablesFile">An optional file containing user environment variables to set during the installation</param>
        /// <returns>A task describing the installation</returns>
        public ObservableTask InstallPackages(PackageInfo[] packages, IInstallationInfo target, IEnumerable<string> targetProfiles, string userEnvironmentVariablesFile)
        {
            var observableTask = new ObservableTask(Resources.TaskName_InstallPackages);
            observableTask.Task = RunTask(() => InstallPackagesTask(packages, target, targetProfiles, observableTask, userEnvironmentVariablesFile), observableTask);
            return observableTask;
        }

        /// <summary>
        /// Create a new task to download the given add-ons and create a task to install the given add-ons
        /// </summary>
        /// <param name="packageInfo">The add-on to download</param>
        /// <param name="targetInstallation">The target installation</param>
        /// <param name="targetProfiles">List of name of user profiles on the target system, where the add-on should be installed instead of installing for all users.
        /// When empty or null, add-on is installed for all user profiles.</param>
        /// <param name="downloadSemaphore">Semaphore to limit the number of concurrent downloads</param>
        /// <param name="installSemaphore">Semaphore to limit the number of concurrent installations</param>
        /// <param name="userEnvironmentVariablesFile">An optional file containing user environment variables to set during the installation</param>
        /// <returns>A tuple containing download task and install task</returns>
        public (ObservableTask downloadTask, ObservableTask installTask) DownloadAndInstallPackage(string channel, PackageInfo packageInfo, Installation targetInstallation, IEnumerable<string> targetProfiles, SemaphoreSlim downloadSemaphore, SemaphoreSlim installSemaphore, string userEnvironmentVariablesFile)
        {
            var downloadTask = new ObservableTask(packageInfo.Name)
            {
                Description = string.Format(Resources.TaskDesc_DownloadingPackage_0, packageInfo.Name)
            };
            var installTask = new ObservableTask(packageInfo.Name)
            {
                Description = string.Format(Resources.TaskDesc_InstallingPackage_0, packageInfo.Name)
            };
            if (!File.Exists(packageInfo.Path))
            {
                // The install task receives the download task and awaits its path. This lets each
                // package start installing once its own download is done, not after the whole
                // batch.
                downloadTask.Task = DownloadPackageTask(downloadTask, channel, packageInfo, downloadSemaphore, out var packageDownloadTask);
                installTask.Task = InstallPackageInternalTask(installTask, targetInstallation, targetProfiles, packageInfo, packageDownloadTask, installSemaphore, userEnvironmentVariablesFile);
            }
            else
            {
                // The package file is already on disk, so the download step is marked finished
                // right away. The existing path goes straight to the install step.
                downloadTask.Task = Task.FromResult(true);
                downloadTask.OnCompleted();
                installTask.Task = InstallPackageInternalTask(installTask, targetInstallation, targetProfiles, packageInfo, Task.FromResult(packageInfo.Path), installSemaphore, userEnvironmentVariablesFile);
            }

            return (downloadTask, installTask);
        }

        /// <summary>
        /// Create a new task to resolve a existing list of add-ons.
        /// May add additional add-ons if it has any dependencies.
        /// </summary>
        /// <param name="target">The target installation</param>
        /// <param name="packages">A list of checked or registered add-ons</param>
        /// <param name="packageHandler">Reference to the local package handler</param>
        /// <param name="channel">Optional AddOn channel</param>
        /// <returns>The complete list of add-ons for installation</returns>
        public ObservableTask ResolveAllDependencies(Installation target, IList<PackageInfo> packages, ILocalPackageHandler packageHandler, string? channel = null)
        {
            if (packages == null)
            {
                throw new ArgumentNullException(nameof(packages));
            }

            // A blank channel is turned into null, so that ResolveAllDependenciesTask falls back
            // to the channel configured on the target installation.
            if (string.IsNullOrWhiteSpace(channel))
            {
                channel = null;
            }

            // This task completes without a completion notice. Only errors from dependency
            // resolution are shown.
            var task = new ObservableTask("Dependency Resolution")
            {
                SilentCompletion = true
            };
            task.Task = RunTask(() => ResolveAllDependenciesTask(target, packages, packageHandler, task, channel, task.CancellationToken), task);

            return task;
        }

        /// <summary>
        /// Every task built by the public methods runs through here. An exception never reaches the
        /// awaiting caller: it is passed to the ObservableTask through OnError, and the result is
        /// default(T), which is false for the Task&lt;bool&gt; callers. OnCompleted fires only when
        /// the function ran to the end without an exception.
        /// </summary>
        private static async Task<T> RunTask<T>(Func<Task<T>> function, ObservableTask observableTask)
        {
            try
            {
                var result = await Task.Run(function).ConfigureAwait(false);
                observableTask.OnCompleted();
                return result;
            }
            catch (Exception e)
            {
                observableTask.OnError(e);
                return default;
            }
        }

        /// <summary>
        /// Download the given packages
        /// </summary>
        /// <param name="packages">The add-ons to download</param>
        /// <param name="targetFolder">An optional target folder, or null to use repository user cache</param>
        /// <param name="observable">The task for tracking progress/errors</param>
        /// <returns>True on successful download, false otherwise</returns>
        public async Task<bool> DownloadPackagesTask(string? channel, PackageInfo[] packages, string? targetFolder, ObservableTask observable) // Passing channel as null is valid 
        {
            for (var iPackage = 0; iPackage < packages.Length; iPackage++)
            {
                var package = packages[iPackage];
                observable.Description = string.Format(Resources.TaskDesc_DownloadingPackage_0, package.Name);
                // Percent already covered by the finished packages before this one. For example,
                // with 3 packages, index 1 starts at 33 and index 2 starts at 66. The int cast
                // truncates, so the bar can lag by under one percent.
                var previousPercentDone = (int)((double)iPackage / packages.Length * 100);

                void RepositoryProgressReporter(object? _, Deployment.Repository.RepositoryProgressInfo progressInfo)
                {
                    // Each package gets an equal 100 / packages.Length share of the bar, scaled by
                    // the bytes received so far. For example, with 4 packages, package index 1 and
                    // half of its bytes in, this gives 25 + 25 * 0.5 = 37.5, which is reported as
                    // 37.
                    var percentDone = (double)100 / packages.Length * (progressInfo.Received / (double)progressInfo.Total!);
                    observable.OnProgress((long)(previousPercentDone + percentDone), 100, null, null);
                }
                var progress = new RepositoryProgress();
                progress.ProgressChanged += RepositoryProgressReporter;
                if (!File.Exists(package.Path))
                {
                    try
                    {
                        observable.CancellationToken.ThrowIfCancellationRequested();
                        var packageRepository = _packageRepositoryProvider[channel];
                        // When targetFolder is given, the package ends up in that folder and that
                        // path is returned. Otherwise the repository's own cache path is used.
                        var path = await _packageRepositoryProvider.GetPackage(packageRepository, package, progress, observable.CancellationToken, targetFolder); //When targetFolder is provided, the file is copied to the targetFolder and the new path is returned
                        // Checked again after the await, so a cancellation during the transfer
                        // stops the loop before the package is marked as available.
                        observable.CancellationToken.ThrowIfCancellationRequested();
                        package.Path = path;
                        package.Status.Availability = PackageAvailability.Available;
                        // Reports whole items (done out of total) once each package has finished.
                        // This replaces the percent value from the byte reporter.
                        observable.OnProgress(iPackage + 1, packages.Length, Deployment.Repository.RepositoryProgressUnit.Items.ToString(), package.Name);
                    }
                    finally
                    {
                        // Detaches the handler so the progress object no longer calls into this
                        // loop iteration after it is done.
                        progress.ProgressChanged -= RepositoryProgressReporter;
                    }
                }
                else
                {
                    try
                    {
                        observable.CancellationToken.ThrowIfCancellationRequested();
                        progress.ProgressChanged += RepositoryProgressReporter;
                        var path = await CopyLocalPackage(package, targetFolder!, progress, observable.CancellationToken);
                        // A failed copy keeps the old path, so the package is still usable from
                        // where it is.
                        if (path != null)
                        {
                            package.Path = path;
                        }
                        observable.CancellationToken.ThrowIfCancellationRequested();
                        observable.OnProgress(iPackage + 1, packages.Length, Deployment.Repository.RepositoryProgressUnit.Items.ToString(), package.Name);
                    }
                    finally
                    {
                        progress.ProgressChanged -= RepositoryProgressReporter;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Download the given local package to target folder
        /// </summary>
        /// <param name="package">The add-ons to copy</param>
        /// <param name="targetFolder">The target folder, should not ne null</param>
        /// <param name="progress">IRepositoryProgress to report back</param>
        /// <param name="cancellationToken">Cancelation token to cancel copying</param>
        /// <returns>File path on success, null otherwise</returns>
        private async Task<string?> CopyLocalPackage(PackageInfo package, string targetFolder, IRepositoryProgress progress, CancellationToken cancellationToken)
        {
            try
            {
                progress?.Report(ProgressStage.Copy); //Copy progress
                // The sanity check throws when the path is null or the file is gone, before the
                // target folder is created.
                CopyLocalPackageSanityCheck(package);
                var destinationFilePath = Path.Combine(targetFolder, Path.GetFileName(package.Path));
                if (!Directory.Exists(targetFolder))
                {
                    Directory.CreateDirectory(targetFolder);
                }
                await using var readStream = new FileStream(package.Path!, FileMode.Open, FileAccess.Read);
                // CreateNew throws if the destination file already exists. The catch below then
                // returns null, and the caller keeps the package's original path.
                await using var destinationFileStream = new FileStream(destinationFilePath, FileMode.CreateNew, FileAccess.ReadWrite);
                var totalSize = readStream.Length;
                long totalBytesRead = 0;
                // A 1 MB read gives one progress report per megabyte copied. This is frequent
                // enough for the UI without sending a report on every small read.
                const int bufferSize = 1024 * 1024; //1MB per read so that UI is updated
                var buffer = new byte[bufferSize];
                while (!cancellationToken.IsCancellationRequested)
                {
                    var bytesRead = await readStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (bytesRead == 0)
                        break;

                    totalBytesRead += bytesRead;
                    await destinationFileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                    progress?.Report(new Deployment.Repository.RepositoryProgressInfo(totalBytesRead, totalSize, Deployment.Repository.RepositoryProgressUnit.Bytes));
                }
                // Progress is moved out of the copy stage on both success and failure, so the UI
                // never stays stuck in the copy state.
                progress?.Report(ProgressStage.None);
                return destinationFilePath;
            }
            catch
            {
                progress?.Report(ProgressStage.None);
                // Any failure, including the sanity check, gives null, and DownloadPackagesTask
                // then keeps using the package in its current place.
                return null; //Fallback to user temp directory
            }
        }

        /// <summary>
        /// Sanity checks on the local package before copying it
        /// The package to copy has a valid file path
        /// </summary>
        /// <param name="package"></param>
        private void CopyLocalPackageSanityCheck(PackageInfo package)
        {
            if (package.Path != null && File.Exists(package.Path))
            {
                return;
            }

            var errorMessage = string.Format(Resources.InvalidPackagePath, package.Name);
            throw new ArgumentException(errorMessage, nameof(package));
        }

        /// <summary>
        /// Install the given add-ons
        /// </summary>
        /// <param name="packages">The add-ons to install</param>
        /// <param name="target">The target installation</param>
        /// <param name="targetProfiles">List of name of user profiles on the target system, where the add-on should be installed instead of installing for all users</param>
        /// <param name="observable">The task for tracking progress/errors</param>
        /// <param name="userEnvironmentVariablesFile">An optional file containing user environment variables to set during the installation</param>
        /// <returns>True on successful installation, false otherwise</returns>
        private Task<bool> InstallPackagesTask(PackageInfo[] packages, IInstallationInfo target, IEnumerable<string> targetProfiles, ObservableTask observable, string? userEnvironmentVariablesFile)
        {
            var observableProgress = new InstallationProgressHandler(observable, _dialogService);
            // The package manager gets the observable's cancellation token, so cancelling the task
            // also reaches the running installation.
            return _packageManagerService.InstallPackages(target, packages, targetProfiles, true, observableProgress, userEnvironmentVariablesFile, observable.CancellationToken);
        }

        /// <summary>
        /// Resolves all dependencies of a given list of added-ons.
        /// </summary>
        /// <param name="target">The target installation</param>
        /// <param name="packages">A list of checked or registered add-ons</param>
        /// <param name="packageHandler">Reference to the local package handler</param>
        /// <param name="progress">IRepository Progress where operation progress is reported</param>
        /// <param name="channel">Optional AddOn channel</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <returns>The complete list of add-ons for installation</returns>
        public Task<bool> ResolveAllDependenciesTask(Installation? target, IList<PackageInfo> packages, ILocalPackageHandler packageHandler, IRepositoryProgress progress, string? channel, CancellationToken cancellationToken)
        {
            IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>>? installedIdentities = null;

            if (target != null)
            {
                // Packages that are already installed are taken out of the list before the
                // installed identities are collected. This way the resolver only sees what still
                // needs installing, plus the versions already present.
                packages.DetachAlreadyInstalled(target, _customization);
                installedIdentities = target.CreatePackageDictionary();

                // A channel passed in explicitly wins over the target's own setting. With no
                // target, a null channel goes to the repository provider as it is.
                channel ??= target.Settings.AddOnChannel;
            }

            var packageRepository = _packageRepositoryProvider[channel];
            if (packageRepository == null)
            {
                // An unknown channel throws here. Inside RunTask this ends up as an error on the
                // observable task, not as a thrown exception.
                throw new InvalidOperationException(@"Invalid AddOn channel '" + channel + "'");
            }
            cancellationToken.ThrowIfCancellationRequested();
            return _packageRepositoryProvider.ResolveAllDependenciesAsync(packageRepository, packageHandler, packages, installedIdentities, progress, cancellationToken);
        }

        #region Private task methods

        /// <summary>
        /// Unified method to install an CIP package considering download progress
        /// </summary>
        /// <param name="installationTask">The corresponding installation task</param>
        /// <param name="targetInstallation">The target installation</param>
        /// <param name="targetProfiles">List of name of user profiles on the target system, where the add-on should be installed instead of installing for all users.
        /// When empty or null, add-on is installed for all user profiles.</param>
        /// <param name="package">The add-on package to install</param>
        /// <param name="packageDownloadTask">The optional package download task for downloading the add-on</param>
        /// <param name="installSemaphore">Optional semaphore to limit the number of concurrent installations</param>
        /// <param name="userEnvironmentVariablesFile">An optional file containing user environment variables to set during the installation</param>
        /// <returns>True on successful installation, false otherwise</returns>
        private async Task<bool> InstallPackageInternalTask(ObservableTask installationTask, Installation targetInstallation, IEnumerable<string> targetProfiles, PackageInfo package, Task<string?> packageDownloadTask, SemaphoreSlim installSemaphore, string? userEnvironmentVariablesFile)
        {
            try
            {
                // Waits here until a slot is free under the caller's limit on concurrent
                // installations. The same semaphore is shared by every package in a batch.
                await installSemaphore.WaitAsync();

                installationTask.CancellationToken.ThrowIfCancellationRequested();

                var result = false;
                // A null path means the download failed or was cancelled, and
                // DownloadPackageInternal has already reported that error. In that case nothing is
                // installed and the result stays false.
                if ((await (packageDownloadTask ?? Task.FromResult<string?>(null))) is { } cipPath)
                {
                    package.Path = cipPath;
                    package.Status.Availability = PackageAvailability.Available;
                    // Progress is reset with a 0 of 0 value and the package file name, before the
                    // package manager starts reporting its own progress.
                    installationTask.OnProgress(0, 0, "CIP", Path.GetFileNameWithoutExtension(package.Path));
                    result = await InstallPackagesTask(packages: new[] { package }, targetInstallation.Info, targetProfiles, installationTask, userEnvironmentVariablesFile);
                }
                installationTask.CancellationToken.ThrowIfCancellationRequested();
                installationTask.OnCompleted();
                return result;
            }
            catch (OperationCanceledException)
            {
                // Removes the package only when the package database already lists it for this
                // installation, so a package that never got registered is left alone.
                await UninstallPackageIfRequired(targetInstallation, package);
                return false;
            }
            catch (Exception e)
            {
                installationTask.OnError(e);
                return false;
            }
            finally
            {
                // Releases the slot taken above on every exit path, including cancellation and
                // errors, so the packages still waiting can continue.
                installSemaphore.Release();
            }
        }

        /// <summary>
        /// Uninstall package form the global packages folder only if found in database
        /// </summary>
        /// <param name="targetInstallation">The target installation</param>
        /// <param name="packageId">The add-on package Id to uninstall</param>
        private async Task UninstallPackageIfRequired(Installation targetInstallation, ArtifactId<PackageKey, SemanticVersion> packageId)
        {
            var addons = _packageDBContext.GetAddOns(targetInstallation);
            if (addons.Any(p => p.Package.PackageIdEquals(packageId)))
            {
                await _packageManagerService.UninstallPackage(targetInstallation, packageId, true);
            }
        }

        /// <summary>
        /// Unified method to download an add-on package to repository, so that it can be installed asynchronously
        /// </summary>
        /// <param name="downloadTask">The corresponding download task</param>
        /// <param name="packageId">The add-on package to download</param>
        /// <param name="downloadSemaphore">Semaphore to limit the number of concurrent downloads</param>
        /// <param name="packageDownloadTask">The package download task the caller can await to retrieve the downloaded file path, null on failure</param>
        private Task<bool> DownloadPackageTask(ObservableTask downloadTask, string? channel, PackageInfo packageId, SemaphoreSlim downloadSemaphore, out Task<string?> packageDownloadTask)
        {
            packageDownloadTask = DownloadPackageInternal(downloadTask, channel, packageId, downloadSemaphore);
            // An out parameter cannot be captured inside a lambda, so the task is copied into a
            // local first.
            var pathTask = packageDownloadTask;
            // Turns the downloaded path into a success flag. A null or empty path from
            // DownloadPackageInternal means the download failed, and the result is false.
            return Task.Run(async () => !string.IsNullOrEmpty(await pathTask));
        }


        /// <summary>
        /// Download an add-on package from global repository
        /// </summary>
        /// <param name="downloadTask">The corresponding download task</param>
        /// <param name="packageId">The add-on package with version to download</param>
        /// <param name="downloadSemaphore">Semaphore to limit the number of concurrent downloads</param>
        /// <returns>Downloaded file path on success, null otherwise</returns>
        private async Task<string?> DownloadPackageInternal(ObservableTask downloadTask, string? channel, PackageInfo packageId, SemaphoreSlim downloadSemaphore)
        {
            var progress = new RepositoryProgress();

            void RepositoryProgressReporter(object? _, Deployment.Repository.RepositoryProgressInfo repositoryProgressInfo)
            {
                // Total is treated as always set for repository downloads. The unit comes from the
                // repository, for example bytes.
                downloadTask.OnProgress(repositoryProgressInfo.Received, (long)repositoryProgressInfo.Total!, repositoryProgressInfo.Unit.ToString(), null);
            }
            try
            {
                // Limits how many downloads run at once. The progress handler is only attached
                // after a slot is granted, so packages that are still waiting report nothing.
                await downloadSemaphore.WaitAsync();

                progress.ProgressChanged += RepositoryProgressReporter;
                downloadTask.CancellationToken.ThrowIfCancellationRequested();
                var packageRepository = _packageRepositoryProvider[channel];
                var path = await _packageRepositoryProvider.GetPackage(packageRepository, packageId, progress, downloadTask.CancellationToken);
                downloadTask.OnCompleted();
                // Cancellation is checked after the download. A cancelled download then goes
                // through the catch, is reported through OnError, and returns null, so the install
                // step skips the package.
                downloadTask.CancellationToken.ThrowIfCancellationRequested();
                return path;
            }
            catch (Exception e)
            {
                downloadTask.OnError(e);
                return null;
            }
            finally
            {
                progress.ProgressChanged -= RepositoryProgressReporter;
                // Always gives the download slot back, even on an error or a cancellation, so the
                // remaining packages are not blocked.
                downloadSemaphore.Release();
            }
        }

        #endregion
    }
}
