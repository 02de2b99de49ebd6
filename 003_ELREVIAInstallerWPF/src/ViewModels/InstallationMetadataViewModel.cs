/*
 * Runs the wizard's first page. ActivateAsync takes a MetadataOverviewParameter, finds the target
 * installation by path, reads the manifests of any package files, resolves dependencies through
 * the task provider, and publishes the final list with warnings or an error. Install reports
 * requested packages that the list dropped as already installed, then switches the wizard to the
 * progress page with the list. Each activation cancels the previous one's token. Setting Error or
 * IsResolving re-evaluates whether InstallCommand can run.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels;

/// <summary>
/// First page of the installation wizard: resolves the dependencies of the requested packages
/// and lists what will be installed into the target installation.
/// </summary>
public sealed class InstallationMetadataViewModel : AbstractInstallationMetadataViewModel
{
    private readonly IInstallationTarget _installationTarget;
    private readonly IInstallationTaskProvider _installationTaskProvider;
    private readonly ILocalPackageHandler _localPackageHandler;
    private MetadataOverviewParameter _parameter;
    private Installation _installation;
    private List<PackageInfo> _requested = [];
    private IReadOnlyList<PackageInfo> _packages = [];
    /// <summary>
    /// Replaced on each activation. Standby cancels the current one.
    /// </summary>
    private CancellationTokenSource _cancellation = new();
    private bool _isResolving;
    private string _warning;
    private string _error;

    public InstallationMetadataViewModel(IInstallationTarget installationTarget, IInstallationTaskProvider installationTaskProvider,
        ILocalPackageHandler localPackageHandler, INavigator navigator, IMessenger messenger) : base(messenger)
    {
        _installationTarget = installationTarget;
        _installationTaskProvider = installationTaskProvider;
        _localPackageHandler = localPackageHandler;
        // Install is blocked while resolving or after an error. Warnings alone don't block it.
        InstallCommand = new RelayCommand(Install, () => !IsResolving && Error == null);
        CancelCommand = new RelayCommand(() => navigator.CloseDialog("installation-wizard-main", false));
    }

    public override IInstallationWizardMainViewModel? MainModel { get; set; }

    public RelayCommand InstallCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Until an installation is found, or when none is, the raw target path is shown.
    /// </summary>
    public string TargetInstallation => _installation?.InstallationName ?? _parameter?.TargetInstallationPath;

    public IReadOnlyList<PackageInfo> Packages
    {
        get => _packages;
        private set => SetProperty(ref _packages, value);
    }

    public bool IsResolving
    {
        get => _isResolving;
        private set
        {
            SetProperty(ref _isResolving, value);
            // Each change re-checks InstallCommand's can-execute, which depends on this value.
            Refresh();
        }
    }

    public string Warning
    {
        get => _warning;
        private set => SetProperty(ref _warning, value);
    }

    public string Error
    {
        get => _error;
        private set
        {
            SetProperty(ref _error, value);
            Refresh();
        }
    }

    public override async Task ActivateAsync(object? parameter)
    {
        if (parameter is not MetadataOverviewParameter p)
        {
            return;
        }

        // The previous activation's resolution is cancelled before the new token is made.
        Standby();
        _cancellation = new CancellationTokenSource();
        _parameter = p;
        Error = null;
        Warning = null;
        Packages = [];
        _installation = _installationTarget.GetInstallationFromPath(p.TargetInstallationPath);
        OnPropertyChanged(nameof(TargetInstallation));
        if (_installation == null)
        {
            // With no installation, only Error is set. IsResolving is never raised and Install
            // stays disabled.
            Error = string.Format(Resources.NoTargetInstallation0Found, p.TargetInstallationPath);
            return;
        }

        IsResolving = true;
        try
        {
            // A copy, so resolution can change it without touching the parameter's list.
            var packages = p.PackagesToInstall?.ToList() ?? [];
            foreach (var file in p.PackageFilePaths ?? [])
            {
                var manifest = _localPackageHandler.GetLocalPackageManifest(file);
                if (manifest == null)
                {
                    // One unreadable package file aborts the whole activation, and its message
                    // becomes Error.
                    throw new InvalidOperationException(string.Format(Resources.InvalidPackagePath, Path.GetFileName(file)));
                }

                packages.Add(new PackageInfo(manifest) { Path = file });
            }

            // Snapshot taken before resolution changes the list. Later it tells requested packages
            // from added dependencies.
            _requested = packages.ToList();
            var warnings = new List<string>();
            if (p.SkipDependencyResolution)
            {
                warnings.Add(Resources.WarningNoReferenceValidation);
            }
            else if (!await _installationTaskProvider.ResolveAllDependenciesTask(_installation, packages, _localPackageHandler, null, Channel, _cancellation.Token))
            {
                warnings.Add(Resources.FollowingPackagesCouldNotBeFound);
            }

            foreach (var package in packages)
            {
                package.HideInUI = _requested.Contains(package) ? p.HideInUI : p.HideReferencesInUI;
            }

            // Warns only for a 64-bit target with some package not flagged 64-bit compatible.
            if (_installation.ProductId.Bit == 64 && packages.Any(x => !x.Status.Is64BitCompatible))
            {
                warnings.Add(Resources.WarningPackageNot64BitCompatible);
            }

            // All warnings are joined one per line. With none, Warning stays null.
            Warning = warnings.Count > 0 ? string.Join(Environment.NewLine, warnings) : null;
            Packages = packages;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A cancelled run sets no Error. The finally still clears IsResolving.
            Error = e.Message;
        }
        finally
        {
            IsResolving = false;
        }
    }

    public override void Standby()
    {
        _cancellation.Cancel();
    }

    /// <summary>
    /// A blank parameter channel falls back to the installation's stored add-on channel.
    /// </summary>
    private string Channel => string.IsNullOrWhiteSpace(_parameter?.Channel) ? _installation?.Settings.AddOnChannel : _parameter.Channel;

    private void Install()
    {
        // Requested packages the resolution dropped are installed already.
        foreach (var package in _requested.Where(r => !Packages.Contains(r)))
        {
            // One message per requested package the resolution left out, with the package's file
            // path when it came from a file.
            Messenger.Send(new PackageInstalledMessage { InstallationPath = _installation.Info.AdditionalRootDirectory, PackageId = package, PackageFile = package.Path });
        }

        // Without a main model, nothing switches.
        MainModel?.SwitchContent("installation-progress", new InstallationProgressParameter
        {
            Channel = Channel,
            PackagesToInstall = Packages.ToList(),
            TargetInstallation = _installation,
            UserEnvironmentVariablesFile = _parameter.UserEnvironmentVariablesFile
        });
    }

    /// <summary>
    /// Posted to the application dispatcher because the two properties can change after awaits on
    /// other threads. When there is no current Application, nothing is refreshed.
    /// </summary>
    private void Refresh() => Application.Current?.Dispatcher.BeginInvoke(InstallCommand.NotifyCanExecuteChanged);
}
