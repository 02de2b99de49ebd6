/*
 * Lets the user pick a folder and downloads add-on packages into it from a channel's package
 * repository, then opens that folder in Explorer. Both public entry points first run the folder
 * dialog through the dispatcher, then pass a list of add-ons, a channel name and the chosen path
 * to one shared private routine. That routine downloads the packages one after another and records
 * each failure without stopping. It sends start, success or failure notifications through the
 * messenger and writes one error log entry per failed package. The result is true only when the
 * run was not cancelled and no package failed.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.Utils.AsyncHandling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Text;

namespace ELREVIA.Installer.WPF.Services
{
    public class PackageUtilsService : ObservableRecipient, IPackageUtilsService
    {
        private readonly IShellService _shellService;
        private readonly IDialogService _dialogService;
        private readonly IDispatcher _dispatcher;
        private readonly IPackageRepositoryProvider _packageRepositoryProvider;
        private readonly ILogger<PackageUtilsService> _logger;
        private readonly IMessenger _messenger;
        private readonly Config _config;


        public PackageUtilsService(IShellService shellService, IDialogService dialogService, IDispatcher dispatcher,
            IPackageRepositoryProvider packageRepositoryProvider, ILogger<PackageUtilsService> logger,
            IMessenger messenger, ISettingsProvider settingsProvider)
        {
            _shellService = shellService;
            _dialogService = dialogService;
            _dispatcher = dispatcher;
            _packageRepositoryProvider = packageRepositoryProvider;
            _logger = logger;
            _messenger = messenger;
            _config = settingsProvider.GetConfig();

        }

        /// <summary>
        /// Skips add-ons that the configuration marks as not to be installed, matched by the
        /// package key's Id and Id2. Uses the installation's add-on channel, or "Releases" when
        /// that is null. The dialog is shown before the installation is checked, and the method
        /// returns false without downloading if the dialog is dismissed or the installation is
        /// null.
        /// </summary>
        public async Task<bool> DownloadPackages(Installation? installation, CancellationToken cancellationToken = default, ObservableTask? progress = null)
        {
            (bool dialogResult, DirectoryInfo? directory) = _dispatcher.Invoke(() => {
                // The folder dialog is a UI call, so it runs through the dispatcher, and both the
                // dialog result and the chosen directory come back as a tuple.
                bool result = _dialogService.SelectDirectory(out DirectoryInfo? directory);
                return (result, directory);
            });

            if (dialogResult && installation != null)
            {
                return await DownloadPackagesInternal(
                    installation.AddOns
                        .Where(x => !_config.NoInstall(x.Package.Key.Id, x.Package.Key.Id2))
                        .ToList()!, 
                    installation.Settings.AddOnChannel ?? "Releases", 
                    directory.FullName, 
                    cancellationToken, 
                    progress);
            }
            
            return false;
        }

        /// <summary>
        /// Single add-on variant: the caller supplies the channel directly, and the add-on is
        /// wrapped in a one-element list for the shared routine.
        /// </summary>
        public async Task<bool> DownloadPackage(AddOn? addOn, string channel, CancellationToken cancellationToken = default, ObservableTask? progress = null)
        {
            (bool dialogResult, DirectoryInfo? directory) = _dispatcher.Invoke(() => {
                bool result = _dialogService.SelectDirectory(out DirectoryInfo? directory);
                return (result, directory);
            });
            if(dialogResult && addOn != null)
            {
                return await DownloadPackagesInternal([addOn], channel, directory.FullName, cancellationToken, progress);
            }
            return false;
        }

        private async Task<bool> DownloadPackagesInternal(List<AddOn> addOns, string channel, string targetDir, CancellationToken cancellationToken, ObservableTask? progress = null)
        {
            // The channel name selects the repository that every package in this run is fetched
            // from.
            Deployment.Repository.Package.IPackageRepository packageRepository = _packageRepositoryProvider[channel];

            _messenger?.Send(new NotificationMessage(Resources.DownloadStarted));

            // Download
            List<Tuple<AddOn, Exception>> exceptions = new List<Tuple<AddOn, Exception>>();
            progress?.OnProgress(0, addOns.Count);
            for (int i = 0; i < addOns.Count; i++)
            {
                AddOn addOn = addOns[i];
                try
                {
                    // Cancellation is checked before each package, so a download already running
                    // completes, but no further package is started.
                    if (cancellationToken.IsCancellationRequested) break;
                    await _packageRepositoryProvider.GetPackage(packageRepository, addOn.Package, null, CancellationToken.None, false, targetDir);
                    progress?.OnProgress(i, addOns.Count);
                }
                catch (Exception ex)
                {
                    // The failure is stored with its add-on, and the loop goes on to the next
                    // package, so one failing package does not stop the others.
                    exceptions.Add(new Tuple<AddOn, Exception>(addOn, ex));
                }
            }

            // The success notice requires both conditions; a cancelled run with no failures sends
            // neither a success nor a failure notice.
            if (!exceptions.Any() && !cancellationToken.IsCancellationRequested)
            {
                _messenger?.Send(new NotificationMessage(Resources.DownloadFinishedSuccessfully));
            }

            if (exceptions.Any())
            {
                _messenger?.Send(new NotificationMessage($"{Resources.DownloadFailed} ({Resources.SeeEventLog})."));

                string errorLogMessage = Resources.DownloadFailed ?? "";
                // Each failure gets its own log entry: the failure headline, then the package
                // display id and version, then the full exception text.
                foreach (Tuple<AddOn, Exception> value in exceptions)
                {
                    StringBuilder logMessage = new StringBuilder();
                    logMessage.AppendLine(errorLogMessage);
                    logMessage.AppendLine($"- {value.Item1.Package.Key.DisplayId()} {value.Item1.Package.Version}");
                    logMessage.AppendLine(value.Item2.ToString());
                    _logger.LogError(logMessage.ToString());
                }
            }
            
            // When cancelled, the folder is not opened, and the result is false even if some
            // packages were already saved. Otherwise Explorer opens the target folder even after
            // failures. For example, with three add-ons where one fails, the folder opens and the
            // result is false.
            if (!cancellationToken.IsCancellationRequested)
            {
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = targetDir,
                };
                Process process = new Process { StartInfo = processStartInfo };
                _shellService.StartProcess(process);
                return !exceptions.Any();
            }
            return false;
        }
    }
}
