/*
 * Drives the dialog that creates a sandbox. The user picks a setup, a version, a name and a
 * directory, and validation errors gate the create command. CreateAsync builds an InstallerPlan,
 * closes the dialog, records the directory in settings and sends the plan through the messenger.
 * The plan's completion callback does one of two things. On failure it removes the directory from
 * settings again. On success it shows a progress dialog, downloads prerequisites and the gateway
 * setup, then freezes the sandbox's settings and asks for a refresh of installations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Implementation;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Dialogs.Sandbox;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox
{
    public class CreateSandboxViewModel : NewProductInstallationViewModelBase, ICreateSandboxViewModel
    {
        private readonly IMessenger _messenger;
        private readonly INavigator _navigator;
        private readonly ISandBoxServiceUIWrapper _sandBoxServiceUIWrapper;
        private readonly IDispatcher _dispatcher;
        private readonly IInstallationTaskProvider _installationTaskProvider;
        private readonly ELREVIA.Installer.Services.IServiceConfiguration _serviceConfiguration;
        /// <summary>
        /// Backing fields for Name and SandboxDirectory; every assignment through the properties
        /// revalidates and refreshes commands, so CanCreate sees current errors.
        /// </summary>
        private string _sandboxName;
        private string _sandboxDirectory;
        public override string Name
        {
            get => _sandboxName;
            set
            {
                SetProperty(ref _sandboxName, value);
                Validate(nameof(Name));
                RefreshCommands();
            }
        }

        /// <summary>
        /// Setting this revalidates both properties because ClearErrors only clears the property
        /// being validated, so each one is rechecked here to keep HasErrors current.
        /// </summary>
        public string SandboxDirectory
        {
            get => _sandboxDirectory;
            set
            {
                SetProperty(ref _sandboxDirectory, value);
                Validate(nameof(SandboxDirectory));
                Validate(nameof(Name));
                RefreshCommands();
            }
        }
        /// <summary>
        /// Can execute only while a version is selected; RefreshCommands raises its change
        /// notification.
        /// </summary>
        public RelayCommand SelectSandboxFolder { get; }

        /// <summary>
        /// Version threshold used only by AvailableVersions: products at or above it are offered
        /// regardless of patch level.
        /// </summary>
        private readonly Version _sp20Generation = new Version("3.5.20.0");

        public CreateSandboxViewModel(
            IDialogService dialogService,
            IDispatcher currentDispatcher,
            ISetupRepositoryProvider setupRepositoryProvider,
            IPackageRepositoryProvider packageRepositoryProvider,
            IEnumerable<IInstallationProvider> installationProviders,
            ISettingsProvider settingsProvider,
            IInstallationTarget installationTarget,
            IMessenger messenger,
            INavigator navigator,
            ISandBoxServiceUIWrapper sandBoxServiceUIWrapper,
            IInstallationImportExport importExport,
            IInstallationTaskProvider installationTaskProvider,
            ELREVIA.Installer.Services.IServiceConfiguration serviceConfiguration)
            : base(
                dialogService,
                currentDispatcher,
                setupRepositoryProvider,
                packageRepositoryProvider,
                installationProviders,
                settingsProvider,
                installationTarget,
                importExport)
        {
            _messenger = messenger;
            _navigator = navigator;
            _sandBoxServiceUIWrapper = sandBoxServiceUIWrapper;
            _dispatcher = currentDispatcher;
            _installationTaskProvider = installationTaskProvider;
            _serviceConfiguration = serviceConfiguration;
            // The folder picker depends on the selected version, because SelectFolder passes that
            // version or a matching installation to the picker.
            SelectSandboxFolder = new RelayCommand(SelectFolder, () => Versions.SelectedItem != null);
            Versions.SelectedItemChanged += VersionsOnSelectedItemChanged;
            Setups.SelectedItemChanged += SetupsOnSelectedItemChanged;
        }

        /// <summary>
        /// A new setup invalidates any chosen directory; assigning null through the setter produces
        /// the "no directory selected" error and so disables creation.
        /// </summary>
        private void SetupsOnSelectedItemChanged(CommunityToolkit.Mvvm.Messaging.Messages.PropertyChangedMessage<Selectable<IProductKey>> obj)
        {
            SandboxDirectory = null;
        }

        private void VersionsOnSelectedItemChanged(CommunityToolkit.Mvvm.Messaging.Messages.PropertyChangedMessage<Selectable<IProductId>> obj)
        {
            // Ignores deselection; only a real version refreshes the folder command and rechecks
            // both inputs.
            if (obj.NewValue?.Inner != null)
            {
                RefreshCommands();
                Validate(nameof(SandboxDirectory));
                Validate(nameof(Name));
            }
        }
        /// <summary>
        /// Plan order is create installation, create sandbox, remove installation, an optional
        /// package install, then the gateway and control service actions.
        /// </summary>
        protected override async Task CreateAsync()
        {
            // Both checks are needed: CreateInstallation and the package install read the selected
            // version, and the sandbox actions need a directory.
            if (Versions.SelectedItem?.Inner != null && !string.IsNullOrEmpty(SandboxDirectory))
            {
                var plan = new InstallerPlan(new List<IInstallerAction>(), Resources.CreateSandbox);

                var packages = GetPackagesToInstall().ToList();

                var productId = Versions.SelectedItem.Inner;

                CreateInstallation(plan);

                // Captured so the asynchronous completion callback keeps using the directory
                // chosen now, even if the property later changes.
                var temporarySandboxDirectory = SandboxDirectory;

                var createSandboxAction = new CreateSandboxAction(SandboxDirectory, Name);
                plan.Actions.Add(createSandboxAction);

                var removeInstallationAction = new RemoveInstallationAction(null);
                plan.Actions.Add(removeInstallationAction);

                // The dialog closes before dependency resolution, so a declined resolution below
                // returns with the dialog gone, no plan sent and settings untouched.
                _navigator.CloseDialog("create-sandbox", true);

                if (packages.Any())
                {
                    // Waits for the messenger's reply to the dependency resolution request; a
                    // false reply aborts creation.
                    var installPackages = await _messenger.SendAndWait(
                        _installationTaskProvider.ResolveAllDependencies(null, packages, null, _packageRepository?.Name));

                    if (!installPackages)
                    {
                        return;
                    }

                    // Add-ons go under the sandbox, e.g. "D:\Sb1" gives
                    // "D:\Sb1\AdditionalFolders\Default"; a Bit of 64 marks the install as 64-bit.
                    var installPackagesAction = new InstallPackagesAction(packages, null, _settingsProvider.GetSettings().AddOnChannel, false, false)
                    {
                        InstallationPath = Path.Combine(temporarySandboxDirectory, "AdditionalFolders", "Default"),
                        Requires64Bit = productId.Bit == 64
                    };
                    plan.Actions.Add(installPackagesAction);
                }

                // The directory is registered before the plan runs; SendInstallerPlan's callback
                // removes it again if the plan fails.
                _settingsProvider.UpdateSettings(settings =>
                {
                    settings.Sandboxes.Add(temporarySandboxDirectory);
                    return true;
                });

                SetGatewayService(plan);

                SetControlWinService(plan);

                SendInstallerPlan(temporarySandboxDirectory, plan);
            }
        }

        /// <summary>
        /// The callback runs when the plan finishes, with successful telling whether it succeeded;
        /// all follow-up work lives inside it.
        /// </summary>
        private void SendInstallerPlan(string temporarySandboxDirectory, InstallerPlan plan)
        {
            _messenger.Send(new InstallerPlanMessage(plan, async successful =>
            {
                if (!successful)
                {
                    _settingsProvider.UpdateSettings(settings =>
                    {
                        settings.Sandboxes.Remove(temporarySandboxDirectory);
                        return true;
                    });
                    return;
                }

                // Finds the first local installation whose additional root directory begins with
                // the sandbox directory, to check relative-path support.
                var localInstallations = _installationTarget.GetLocalInstallations(false);

                var installation = localInstallations.FirstOrDefault(x =>
                    x.Info.AdditionalRootDirectory.StartsWith(temporarySandboxDirectory));

                var restrictions = new List<string>();

                if (installation != null)
                {
                    var supportsRelativePaths = _sandBoxServiceUIWrapper.SandBoxService.SupportsRelativePaths(installation);

                    if (!supportsRelativePaths)
                    {
                        // Each unsupported capability adds one line to the finish message.
                        restrictions.Add(Resources.SandboxRelativePathsNotSupported);
                    }
                }

                // Finish message: the security text, then, only if there are restrictions, a blank
                // line and one restriction per line.
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(Resources.SandboxCreateSecurity);

                if (restrictions.Any())
                {
                    sb.Append(Environment.NewLine);
                    var joined = string.Join(Environment.NewLine, restrictions);
                    sb.AppendLine(joined);
                }

                var progress = new SandBoxProgress();
                var cancellationTokenSource = new CancellationTokenSource();

                // The token source is shared with the dialog's view model; the steps below check
                // it between downloads and stop early once cancellation is requested.
                var context = new SandBoxDialogViewModel(progress, cancellationTokenSource);

                // The window is created and shown through the dispatcher; when it closes, its
                // DataContext is disposed through the dispatcher as well, if it is IDisposable.
                _dispatcher.Invoke(() =>
                {
                    var createSandboxDialog = new SandboxDialog(Resources.CreateSandbox) { DataContext = context };
                    createSandboxDialog.Show();
                    createSandboxDialog.Closed += (sender, args) =>
                    {
                        _dispatcher.Invoke(() =>
                        {
                            (createSandboxDialog.DataContext as IDisposable)?.Dispose();
                        });
                    };
                    return createSandboxDialog;
                });

                try
                {
                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    progress.Report(new SandBoxProgressInfo(0, 0, Resources.DownloadingPrerequisites));

                    // Prerequisites come from the current setup channel and land in the sandbox
                    // directory.
                    await _sandBoxServiceUIWrapper.SandBoxService.DownloadPrerequisitesForSandboxAsync(temporarySandboxDirectory,
                        _settingsProvider.GetSettings().SetupChannel);

                    if (cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }


                    progress.Report(new SandBoxProgressInfo(0, 0, Resources.DownloadingGatewaySetup));

                    var downloader = new SetupDownloader();

                    // The setup repository is looked up by the same setup channel used for the
                    // prerequisites.
                    var repository = _setupRepositoryProvider[_settingsProvider.GetSettings().SetupChannel];

                    // The gateway setup is downloaded only if sandbox info can be read from the
                    // directory; its version follows the sandbox's ELREVIA version.
                    if (SandboxUtils.TryGetInfo(temporarySandboxDirectory, out var targetInfo))
                    {
                        await downloader.DownloadSetupArtifact(_setupRepositoryProvider,
                            repository,
                            "ELREVIA Gateway",
                            targetInfo.ElreviaInfo.Version,
                            temporarySandboxDirectory);
                    }





                }
                finally
                {
                    // Runs even after a cancellation return or an exception, so the dialog always
                    // gets its finish message; the settings update below runs only when the try
                    // block completes.
                    context.SetFinishMessage(sb.ToString(), true);
                }

                if (temporarySandboxDirectory != null)
                {
                    // Clears both channels and marks the sandbox frozen, then broadcasts a refresh
                    // so installation lists pick up the new sandbox.
                    _settingsProvider.UpdateSandBoxSettings(temporarySandboxDirectory, (settings) =>
                    {
                        settings.AddOnChannel = null;
                        settings.SetupChannel = null;
                        settings.IsFrozen = true;
                        return true;
                    });

                    _messenger.Send(new RefreshInstallationsMessage());
                }
            }));
        }

        /// <summary>
        /// Adds the first plan action: the selected version installed at the default sandbox path
        /// for that version and the selected platform, using separate repositories.
        /// </summary>
        private void CreateInstallation(InstallerPlan plan)
        {
            var productId = Versions.SelectedItem.Inner;
            var installationPath = SandboxUtils.DefaultInstallationPath(productId, Platforms.SelectedItem);
            var createInstallationAction = new CreateInstallationAction(productId,
                installationPath,
                null,
                _setupRepository?.Name,
                true,
                true,
                false,
                _packageRepository?.Name)
            {
                SeparateRepositories = true
            };


            plan.Actions.Add(createInstallationAction);
        }



        /// <summary>
        /// Adds an action only when a default gateway is configured. The action takes that
        /// gateway's root directory and its setup id as a string with trailing whitespace trimmed.
        /// </summary>
        private void SetGatewayService(InstallerPlan plan)
        {
            var defaultGateway = _serviceConfiguration.GetDefaultGateway();

            if (defaultGateway != null)
            {
                defaultGateway.ProductId.GetSetupId(out var setupId);
                var setGatewayServiceAction = new SetDefaultGatewayServiceAction(defaultGateway.Info
                    .RootDirectory, setupId.ToString().TrimEnd());
                plan.Actions.Add(setGatewayServiceAction);
            }
        }

        /// <summary>
        /// Same pattern as SetGatewayService, for the configured default control service; nothing
        /// is added when there is none.
        /// </summary>
        private void SetControlWinService(InstallerPlan plan)
        {
            var defaultControl = _serviceConfiguration.GetDefaultControl();

            if (defaultControl != null)
            {
                defaultControl.ProductId.GetSetupId(out var setupId);
                var setControlServiceAction = new SetControlWinServiceAction(defaultControl.Info
                    .RootDirectory, setupId.ToString().TrimEnd());
                plan.Actions.Add(setControlServiceAction);
            }
        }

        /// <summary>
        /// Creation is allowed exactly when Validate has recorded no errors for Name or
        /// SandboxDirectory.
        /// </summary>
        protected override bool CanCreate()
        {
            return !HasErrors;
        }

        protected override void SetupsInitialized()
        {
        }

        protected override void VersionsInitialized()
        {
        }

        /// <summary>
        /// Offers setup keys whose Bit equals the selected platform's numeric value, that map to a
        /// product key, and whose generation is at least Generation19Version.
        /// </summary>
        protected override IObservable<Selectable<IProductKey>> AvailableSetups()
        {
            var platform = (int)Platforms.SelectedItem;

            // Without a setup repository, no setups are offered at all.
            if (_setupRepository != null)
            {
                var availableSetups =_setupRepository
                    .EnumerateKeys()
                    .Where(repoKey => repoKey.Bit == platform)
                    .Select(repoKey => (repoKey, productKey: _installationProviders.GetProductKey(repoKey)))
                    .Where(a => a.productKey != null)
                    .Where(a => a.productKey.Generation >= Generation19Version)
                    .Select(a => new Selectable<IProductKey>(a.productKey, true))
                    .Distinct(x => x.Inner, ProductKeyComparer.Instance);

                return availableSetups;
            }

            return Enumerable.Empty<Selectable<IProductKey>>().ToObservable();
        }

        /// <summary>
        /// Merges installed versions and versions from the repository. The threshold rule for both
        /// is: generation at least _sp20Generation, or generation equal to Generation19Version with
        /// version at least Patch6Version.
        /// </summary>
        protected override IObservable<Selectable<IProductId>> AvailableVersions(IProductKey productKey)
        {
            var excludeList = new List<IProductVersion>();

            // Installed products matching the key become non-selectable entries, deduplicated by
            // ProductIdComparer.
            var selectableProducts = Installations.Items
                .Where(inst => inst.ProductId.Generation >= _sp20Generation || (inst.ProductId.Generation == Generation19Version && inst.ProductId.Version >= Patch6Version))
                .Where(inst => ProductKeyComparer.Instance.Equals(inst.ProductId, productKey))
                .Select(inst => new Selectable<IProductId>(inst.ProductId, false))
                .DistinctBy(x => x.Inner, ProductIdComparer.Instance)
                .ToArray();

            // Installed ids feed the exclusion check below, so a repository version that is
            // already installed comes out non-selectable.
            excludeList.AddRange(selectableProducts.Select(x => x.Inner));

            if (_setupRepository != null)
            {
                var setupKey = new SetupKey()
                {
                    Bit = productKey.Bit,
                    Product = productKey.ProductName,
                    Generation = productKey.Generation.ToString()
                };

                // Each repository version is mapped to a product version and then a product id;
                // entries that fail to map are dropped. A configured default product replaces the
                // mapped id.
                var availableVersions = _setupRepository.EnumerateVersions(setupKey)
                    .Select(repoVersion => (repoVersion, productVersion: _installationProviders.GetProductVersion(productKey, repoVersion.Version.Patch, repoVersion.Version.Hotfix, repoVersion.Version.Build, repoVersion.Version.Annotation)))
                    .Where(a => a.productVersion != null)
                    .Where(a => productKey.Generation >= _sp20Generation || (productKey.Generation == Generation19Version && a.productVersion.Version >= Patch6Version))
                    .Select(a => (a.repoVersion, a.productVersion, productId: _installationProviders.GetProductId(productKey, a.productVersion)))
                    .Where(a => a.productId != null)
                    .Select(a => (a.repoVersion, a.productVersion, a.productId, defaultProduct: _installationProviders.GetDefaultProduct(a.productId)))
                    .Select(a => (a.repoVersion, a.productVersion, a.productId, a.defaultProduct, product: a.defaultProduct ?? a.productId))
                    .Select(a => (a.repoVersion, a.productVersion, a.productId, a.defaultProduct, a.product, selectable: !excludeList.Exists(id => id.Equals(a.product))))
                    .Select(a => new Selectable<IProductId>(a.product, a.selectable));

                // Installed entries are emitted first, and Distinct keeps the first occurrence of
                // each id, so an installed version appears once and stays non-selectable.
                return selectableProducts
                        .ToObservable()
                        .Concat(availableVersions)
                        .Distinct(x => x.Inner, ProductIdComparer.Instance);
            }

            // With no setup repository, even installed versions are not listed.
            return Enumerable.Empty<Selectable<IProductId>>().ToObservable();
        }

        /// <summary>
        /// Recomputes errors for one property only: the directory must be set and must not exist
        /// yet, and the name must be non-empty.
        /// </summary>
        private void Validate(string propertyName)
        {
            ClearErrors(propertyName);

            if (propertyName == nameof(SandboxDirectory))
            {
                if (string.IsNullOrEmpty(SandboxDirectory))
                {
                    AddError(propertyName, Resources.Error_NoSandboxDirectorySelected);
                }
                else if (Directory.Exists(SandboxDirectory))
                {
                    AddError(propertyName, Resources.Error_SandboxDirectoryAlreadyExists);
                }
            }

            if (propertyName == nameof(Name))
            {
                if (string.IsNullOrEmpty(Name))
                {
                    AddError(propertyName, Resources.Error_SandboxCanNotBeEmpty);
                }
            }
        }
        /// <summary>
        /// The picker gets an existing installation of the selected version when there is one,
        /// otherwise the bare product id.
        /// </summary>
        private void SelectFolder()
        {
            if (Versions.SelectedItem != null)
            {
                var installations = Installations.Items.Where(x => x.ProductId.Equals(Versions.SelectedItem.Inner)).ToArray();

                Models.Installation installation = null;

                if (installations.Any())
                {
                    installation = installations.FirstOrDefault();
                }

                string selectedPath = null;

                if (installation != null)
                {
                    selectedPath = _sandBoxServiceUIWrapper.SelectSandboxDirectory(installation, null);
                }
                else
                {
                    selectedPath = _sandBoxServiceUIWrapper.SelectSandboxDirectory(Versions.SelectedItem.Inner, null);
                }

                // A null result leaves the current directory and its errors unchanged.
                if (selectedPath != null)
                {
                    SandboxDirectory = selectedPath;
                    Validate(nameof(SandboxDirectory));
                    Validate(nameof(Name));
                }
            }
        }
        /// <summary>
        /// The command's change notification is raised through the dispatcher, because
        /// RefreshCommands is called from property setters and selection-change handlers.
        /// </summary>
        protected override void RefreshCommands()
        {
            base.RefreshCommands();
            _dispatcher.Invoke(() =>
            {
                SelectSandboxFolder.NotifyCanExecuteChanged();
            });
        }
    }
}
