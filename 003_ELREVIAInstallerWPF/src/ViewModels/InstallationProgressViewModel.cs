/*
 * Runs the install step of the wizard. An optional package manager self-update runs first. Then
 * each requested package gets a download task and an install task, which are listed in Tasks for
 * the view, and finished installs are counted. Finally the wizard switches to the result page with
 * either the success text or the collected errors. ActivateAsync moves the whole run onto the
 * thread pool, so changes to the collection go through the dispatcher. The per-package
 * InstallAsync calls share the error list and the two semaphores that RunAsync creates.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Input;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// Installation wizard page that downloads and installs the packages and then shows the result.
/// </summary>
public sealed class InstallationProgressViewModel : AbstractInstallationProgressViewModel
{
    /// <summary>
    /// Slot count of the download semaphore built in RunAsync, so at most three holders at a time.
    /// </summary>
    private const int ParallelDownloads = 3;
    private readonly IInstallationTaskProvider _installationTaskProvider;
    private readonly IPackageManagerSelfUpdater _packageManagerSelfUpdater;
    private readonly IDispatcher _dispatcher;
    private int _completed;
    private int _total;
    private string _description;

    public InstallationProgressViewModel(IInstallationTaskProvider installationTaskProvider, IPackageManagerSelfUpdater packageManagerSelfUpdater,
        IDispatcher dispatcher, IMessenger messenger) : base(messenger)
    {
        _installationTaskProvider = installationTaskProvider;
        _packageManagerSelfUpdater = packageManagerSelfUpdater;
        _dispatcher = dispatcher;
        // Cancels every listed task; looping over a ToList snapshot keeps the loop valid if Tasks
        // changes meanwhile.
        CancelCommand = new RelayCommand(() =>
        {
            foreach (var task in Tasks.ToList())
            {
                task.Cancel();
            }
        });
    }

    public override IInstallationWizardMainViewModel? MainModel { get; set; }

    public ObservableCollection<ObservableTask> Tasks { get; } = [];

    public ICommand CancelCommand { get; }

    public int Completed
    {
        get => _completed;
        private set => SetProperty(ref _completed, value);
    }

    public int Total
    {
        get => _total;
        private set => SetProperty(ref _total, value);
    }

    public string Description
    {
        get => _description;
        private set => SetProperty(ref _description, value);
    }

    public override Task ActivateAsync(object? parameter)
    {
        // A missing or foreign parameter does nothing. Otherwise the returned task completes only
        // after the whole run, including the switch to the result page.
        return parameter is InstallationProgressParameter p ? Task.Run(() => RunAsync(p)) : Task.CompletedTask;
    }

    public override void Standby()
    {
    }

    private async Task RunAsync(InstallationProgressParameter p)
    {
        // Tasks is bound to the view, so it is cleared on the dispatcher thread, which drops the
        // entries of a previous run.
        _dispatcher.Invoke(Tasks.Clear);
        Completed = 0;
        Total = p.PackagesToInstall.Count;
        var errors = new List<string>();
        try
        {
            if (p.UpdatePackageManager)
            {
                Description = Resources.UpdatingPackageManager;
                await foreach (var (_, whenFinished) in _packageManagerSelfUpdater.UpdatePackageManager(p.TargetInstallation))
                {
                    await whenFinished;
                }
            }

            Description = Resources.TaskName_InstallPackages;
            // Every package receives both semaphores, so all packages share the same limits: three
            // download slots and a single install slot.
            using var downloads = new SemaphoreSlim(ParallelDownloads);
            using var installs = new SemaphoreSlim(1);
            // With an empty package list, WhenAll yields an empty array and the run counts as
            // succeeded. An exception from an install task surfaces here and is caught below.
            var results = await Task.WhenAll(p.PackagesToInstall.Select(package => InstallAsync(p, package, downloads, installs, errors)));
            // A package can fail without reporting an error, for example when its install returns
            // false after a cancel. One generic failure line then keeps the result from showing
            // success.
            if (results.Any(r => !r) && errors.Count == 0)
            {
                errors.Add(string.Format(Resources.ObservableTask0Failed, Resources.Title_PackageInstallation));
            }
        }
        catch (Exception e)
        {
            errors.Add(e.Message);
        }

        Description = null;
        // The same result page serves success and failure; errors are joined one per line.
        MainModel?.SwitchContent("installation-wizard-succeded",
            errors.Count == 0 ? Resources.InstallationWizardSucceded : string.Join(Environment.NewLine, errors));
    }

    private async Task<bool> InstallAsync(InstallationProgressParameter p, Models.PackageInfo package, SemaphoreSlim downloads, SemaphoreSlim installs, List<string> errors)
    {
        // Checked before the tasks are created; null when package.Path names no existing file.
        var packageFile = File.Exists(package.Path) ? package.Path : null;
        var (download, install) = _installationTaskProvider.DownloadAndInstallPackage(p.Channel, package, p.TargetInstallation, null, downloads, installs, p.UserEnvironmentVariablesFile);
        // Several packages run at once and report errors on their own, so the shared list is
        // locked.
        void OnError(Exception e)
        {
            lock (errors)
            {
                errors.Add($"{package.Name}: {e.Message}");
            }
        }

        // Only errors are observed and progress values are ignored; leaving the method disposes
        // both subscriptions.
        using var downloadErrors = download.Progress.Subscribe(_ => { }, OnError);
        using var installErrors = install.Progress.Subscribe(_ => { }, OnError);
        _dispatcher.Invoke(() =>
        {
            Tasks.Add(download);
            Tasks.Add(install);
        });

        // A task that returns true after cancellation was requested still counts as not installed.
        var installed = await install.Task && !install.CancellationToken.IsCancellationRequested;
        if (installed)
        {
            Messenger.Send(new PackageInstalledMessage
            {
                InstallationPath = p.TargetInstallation.Info.AdditionalRootDirectory,
                PackageId = package,
                PackageFile = packageFile
            });
            // Packages finish concurrently, so the field is incremented atomically and the change
            // is raised by hand, because the setter is bypassed.
            Interlocked.Increment(ref _completed);
            OnPropertyChanged(nameof(Completed));
        }

        return installed;
    }
}
