/*
 * Drives one installation card in the installer UI. It exposes commands to start, open, change and
 * patch-update an installation and to create or duplicate a sandbox, plus flags that decide which
 * buttons show. On construction it first restores update information cached in the installation's
 * settings. It then starts background work that subscribes to setup and package repository update
 * streams and checks for pre-release packages. Update notifications land in SetupUpdate and in
 * _availablePackageUpdates under _syncroot, and are saved through the settings provider. Cleanup
 * disposes the subscriptions only after the subscribing task has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.InstallationEditor;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Microsoft.Extensions.DependencyInjection;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.IEC;
using ELREVIA.Installer.Services.InstallationExecution;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Messages;
using Deployment.Repository.Package.Layout;
using Deployment.Repository.Setup.Layout;
using ELREVIA.Installer.Services.AddOnInformationService;

namespace ELREVIA.Installer.WPF.ViewModels.InstallationCard
{
	public sealed class InstallationCardViewModel : ViewModelBase, IInstallationCardViewModel
	{
		private readonly INavigator _navigator;
		private readonly IInstallationTarget _installationTarget;

		private readonly IPackageRepositoryProvider _packageRepositoryProvider;
		private readonly ISetupRepositoryProvider _setupRepositoryProvider;
		private readonly IDialogService _dialogService;
		private readonly IPackageDBContext _packageDbContext;
		private readonly ISettingsProvider _settingsProvider;
		private readonly IEnumerable<IInstallationProvider> _installationProviders;
		private readonly AsyncCommand<Installation> _startCommand;
		private readonly AsyncCommand<Installation> _changeCommand;
		private readonly AsyncCommand<OpenCommandParameter> _openCommand;
		private readonly AsyncCommand<ArtifactId<SetupKey, SetupVersion>> _installUpdateCommand;
		public IAsyncCommand<Installation> StartCommand => _startCommand;
		public IAsyncCommand<Installation> ChangeCommand => _changeCommand;
		public ICommand CreateSandBoxCommand { get; }
		public ICommand DuplicateSandBoxCommand { get; }

		/// <summary>
		/// Both flags fall to false as soon as the installation is marked corrupt, so a broken
		/// installation can be neither started nor edited.
		/// </summary>
		public bool StartCommandEnabled => !Installation.IsCorrupt;
		public bool ChangeCommandEnabled => !Installation.IsCorrupt;

		/// <summary>
		/// All five conditions must hold. Because &amp;&amp; short-circuits, CanConvert on the
		/// sandbox service is only reached for non-sandbox, non-corrupt installations with
		/// sandboxing enabled and the button allowed.
		/// </summary>
		public bool CreateSandBoxButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.CreateSandBox]
													 && Installation.Info is not ISandboxInstallationInfo
													 && !Installation.IsCorrupt
													 && SandboxEnabled
													 && _sandBoxServiceUiWrapper.SandBoxService.CanConvert(Installation.Info);

		public bool DuplicateSandBoxButtonVisibility => AdditionalCardButtons.AdditionalButtons[IAdditionalCardButtons.AvailableButtons.DuplicateSandBox]
													 && Installation.Info is ISandboxInstallationInfo
													 && !Installation.IsCorrupt
													 && SandboxEnabled;
		private bool SandboxEnabled => AppServices.IsSandboxEnabled;
		public IAsyncCommand<ArtifactId<SetupKey, SetupVersion>> InstallUpdateCommand => _installUpdateCommand;
		public IAsyncCommand<OpenCommandParameter> OpenCommand => _openCommand;
		private readonly SemanticVersion _installerVersion;

		/// <summary>
		/// Resolved from the add-on channel on every access rather than cached, so it reflects the
		/// current channel setting and may be null when no repository exists for that channel.
		/// </summary>
		private IPackageRepository PackageRepository => _packageRepositoryProvider[Installation.Settings.AddOnChannel];
		readonly object _syncroot = new object();
		/// <summary>
		/// Holds the HashId of each package key with a known update. Restored entries and entries
		/// from repository callbacks on background threads meet here, hence a concurrent set.
		/// </summary>
		private readonly ConcurrentCollections.ConcurrentHashSet<string> _availablePackageUpdates = new();
		private readonly IBlackListChecker _blackListChecker;
		private readonly ISandBoxServiceUIWrapper _sandBoxServiceUiWrapper;
		private readonly IAddOnInformationService _addOnInformationService;

		public Installation Installation { get; }

		public bool HasVisibleButtons => AdditionalCardButtons.AdditionalButtons.Any(x => x.Value);

		public string FoundFilteredInstallations { get; set; }

		public string FilterText { get; set; }

		private SolidColorBrush _sandboxBackground;
		private readonly Task _subscribeToUpdatesTask;
		private IDisposable _setupUpdateSubscription;
		private IDisposable _addOnUpdateSubscription;
		private ArtifactId<SetupKey, SetupVersion> _availableUpdate;
		/// <summary>
		/// Changing the update also raises change notifications for the two properties derived from
		/// it, so their bound buttons refresh.
		/// </summary>
		public ArtifactId<SetupKey, SetupVersion> SetupUpdate
		{
			get => _availableUpdate;
			private set
			{
				SetProperty(ref _availableUpdate, value);
				OnPropertyChanged(nameof(SetupUpdateCommandEnabled));
				OnPropertyChanged(nameof(SetupUpdateVisibility));
			}
		}
		public bool SetupUpdateVisibility => SetupUpdate != null && Installation.Info is not ISandboxInstallationInfo;
		public bool SetupUpdateCommandEnabled => SetupUpdate != null && !Installation.IsCorrupt;
		/// <summary>
		/// Returns null instead of 0 when the set is empty: an empty set gives null, three entries
		/// give 3.
		/// </summary>
		public int? PackageUpdateCount => _availablePackageUpdates.Count == 0 ? null : _availablePackageUpdates.Count;

		public Brush Background 
		{ 
			get
			{
				// A null Installation also fails the pattern and yields Transparent, so the getter
				// is usable before the card is bound.
				if (Installation?.Info is not ISandboxInstallationInfo)
				{
					return Brushes.Transparent;
				}
				return SandBoxBackground;
			}
		}

		private SolidColorBrush SandBoxBackground
		{
			get
			{
				// Created on first use and cached, so each card parses the colour and sets the 0.4
				// opacity only once.
				if (_sandboxBackground != null)
				{
					return _sandboxBackground;
				}

				_sandboxBackground = (SolidColorBrush)new BrushConverter().ConvertFrom("#e6c55c");
				_sandboxBackground.Opacity = 0.4;
				return _sandboxBackground;
			}
		}

		public bool HasPreReleasedPackagesInstalled => _addOnInformationService.IsPreRelease(Installation.AddOns);

		/// <summary>
		/// Each read builds a new menu view model from the service provider with this installation
		/// injected, so callers get a fresh instance every time.
		/// </summary>
		public InstallationCardMenuViewModel InstallationCardMenuViewModel => ActivatorUtilities.CreateInstance<InstallationCardMenuViewModel>(AppServices.ServiceProvider, Installation);

		public InstallationCardViewModel(Installation installation, INavigator navigator, IInstallationTarget installationTarget, IPackageRepositoryProvider packageRepositoryProvider, ISetupRepositoryProvider setupRepositoryProvider, IDialogService dialogService, IMessenger messenger, IPackageDBContext packageDbContext, ISettingsProvider settingsProvider, IEnumerable<IInstallationProvider> installationProviders, IBlackListChecker blackListChecker, ISandBoxServiceUIWrapper sandBoxServiceUiWrapper, IAddOnInformationService addOnInformationService) : base(messenger)
		{
			Installation = installation;
			_navigator = navigator;
			_installationTarget = installationTarget;
			_packageRepositoryProvider = packageRepositoryProvider;
			_setupRepositoryProvider = setupRepositoryProvider;
			_dialogService = dialogService;
			_packageDbContext = packageDbContext;
			_settingsProvider = settingsProvider;
			_installationProviders = installationProviders;
			_blackListChecker = blackListChecker;
			_sandBoxServiceUiWrapper = sandBoxServiceUiWrapper;
			_addOnInformationService = addOnInformationService;
			// Each async command runs its work on the thread pool and hands any exception to the
			// messenger instead of throwing on the UI thread.
			_startCommand = new AsyncCommand<Installation>(inst => Task.Run(() => StartAsync(inst)), _ => true, e => Messenger.Send(e));
			// The property pattern is false only when ProductId exists and IsModular is false. A
			// null Installation or ProductId, or a modular product, leaves the command executable.
			_changeCommand = new AsyncCommand<Installation>(inst => Task.Run(() => Change(inst)), _ => Installation is not { ProductId.IsModular: false }, e => Messenger.Send(e));
			// Marked as needing elevation because it ends in a patch installation plan.
			_installUpdateCommand = new AsyncCommand<ArtifactId<SetupKey, SetupVersion>>(id => Task.Run(() => InstallUpdateAsync(id)), _ => true, e => Messenger.Send(e)) { RequiresElevation = true };
			CreateSandBoxCommand = new RelayCommand(CreateSandBox, () => Installation.Info is not ISandboxInstallationInfo);
			DuplicateSandBoxCommand = new AsyncCommand(DuplicateSandBox, () => Installation.Info is ISandboxInstallationInfo, null);
			_installerVersion = installation.GetPackageManagerVersion();
			_openCommand = new AsyncCommand<OpenCommandParameter>(para => Task.Run(() => OpenAsync(para)), _ => true, e => Messenger.Send(e));

			// Runs synchronously before the subscriptions start, so cached update hashes are
			// already in the set when ProcessPackageUpdateAsync first checks it. The subscribing
			// task is kept so Cleanup can wait for it.
			RestoreUpdates();
			_subscribeToUpdatesTask = Task.Run(ObserveUpdates);
			Task.Run(CheckForPreReleasedPackages);
		}

		private void CheckForPreReleasedPackages()
		{
			if (Installation.ProductId.Generation > new Version("3.5.19.0"))
			{
				return;
			}

			// When the tag query reports true, the property is re-raised so the binding re-reads
			// HasPreReleasedPackagesInstalled with the refreshed data.
			if (_installationTarget.GetTagsAndLmv(Installation))
			{
				OnPropertyChanged(nameof(HasPreReleasedPackagesInstalled));
			}
		}

		private async Task DuplicateSandBox()
		{
			// A non-empty returned string is taken as a successful duplicate and triggers a
			// refresh of the installation list.
			if (!string.IsNullOrEmpty(await _sandBoxServiceUiWrapper.DuplicateSandbox(Installation)))
			{
				Messenger.Send(new RefreshInstallationsMessage());
			}
		}

		private void CreateSandBox()
		{
			// The relay command is synchronous, so the work is started on the thread pool and not
			// awaited. It checks compliance first, then creates the sandbox, records its directory
			// in the Sandboxes setting and refreshes the list.
			Task.Run(async () =>
			{
				if (!await InstallationIsSandboxCompliant())
				{
					return;
				}

				string sandBoxDir = await _sandBoxServiceUiWrapper.CreateSandboxAsync(Installation);
				if (string.IsNullOrEmpty(sandBoxDir))
				{
					return;
				}

				_settingsProvider.UpdateSettings(settings =>
				{
					settings.Sandboxes.Add(sandBoxDir);
					return true;
				}, null);

				Messenger.Send(new RefreshInstallationsMessage());
			});
		}

		private async Task<bool> InstallationIsSandboxCompliant()
		{
			// The completion source drives the progress display sent as obsTask. It completes with
			// true after the loop, or with false when a check throws, before the exception is
			// rethrown, so the progress display always ends.
			var tcs = new TaskCompletionSource<bool>();
			ObservableTask obsTask = new ObservableTask(Resources.CheckPackageSandboxCapability, tcs.Task, null)
			{
				CanCancel = false,
				SilentCompletion = true
			};
			Messenger.Send(obsTask);
			var notSandboxCompliantPackages = new List<AddOn>();
			try
			{
				for (int i = 0; i < Installation.AddOns.Count; i++)
				{
					AddOn addOn = Installation.AddOns[i];

					// Progress is one-based, so three add-ons report 1/3, 2/3 and 3/3. The label
					// falls back to the display id only when Name is null.
					obsTask.OnProgress(i + 1, Installation.AddOns.Count, null, addOn.Name ?? addOn.Package.Key.DisplayId());
					// Checks run one after another and failures are collected rather than stopping
					// early, so the dialog can list every add-on that is not compliant.
					if (!await _sandBoxServiceUiWrapper.SandBoxService.AddOnIsSandboxCompliant(addOn, Installation.Info, true))
					{
						notSandboxCompliantPackages.Add(addOn);
					}
				}

				tcs.SetResult(true);
			}
			catch
			{
				tcs.SetResult(false);
				throw;
			}

			// The error dialog lists one line per failing add-on with its version. TrimEnd drops
			// the trailing newline left by the last AppendLine.
			if (notSandboxCompliantPackages.Any())
			{
				var res = new StringBuilder();
				res.AppendLine(Resources.InstallationCannotConvertSandboxDueReasons);
				res.AppendLine(string.Empty);
				res.AppendLine(Resources.InstalledPackagesNotSuitableSandbox);
				foreach (AddOn packageInformation in notSandboxCompliantPackages)
				{
					// Unlike the progress label, an empty name also falls back to the display id
					// here.
					string name = !string.IsNullOrEmpty(packageInformation.Name) ? packageInformation.Name : packageInformation.Package.Key.DisplayId();
					res.AppendLine(name + " " + packageInformation.Package.Version);
				}

				_dialogService.ShowMessage(res.ToString().TrimEnd(), Resources.FailedCreateSandbox, false, false, MessageBoxImage.Error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Each stored package entry maps a key hash to the installed version seen when the update
		/// was found. An entry is kept while the highest installed version is at or below it. For
		/// example, with "1.2.0" stored, installed 1.2.0 keeps it and installed 1.3.0 removes it.
		/// Entries for packages no longer installed are removed too. Any exception is swallowed,
		/// leaving whatever was restored so far.
		/// </summary>
		private void RestoreUpdates()
		{
			try
			{
				if (UpdateMode.IsUpdateModeValidForSetupUpdate(Installation.Settings?.UpdateMode))
				{
					SetupUpdate = Installation.Settings?.MostRecentPatch?.CreateId();
				}

				Dictionary<string, string> updates = Installation.Settings?.MostRecentUpdates;
				if (updates?.Count > 0)
				{
					Dictionary<string, SemanticVersion> highestInstalledVersions = Installation.AddOns
						.Select(a => a.Package)
						.OnlyHighestVersions()
						.ToDictionary(id => id.Key.HashId(), id => id.Version);
					// Iterates over an array copy because entries are removed from the same
					// dictionary inside the loop.
					foreach (KeyValuePair<string, string> update in updates.ToArray())
					{
						if (highestInstalledVersions.ContainsKey(update.Key) && PackageHandler.Bare.VersionComparer.Compare(highestInstalledVersions[update.Key], new SemanticVersion(update.Value)) <= 0)
						{
							_availablePackageUpdates.Add(update.Key);
						}
						else
						{
							updates.Remove(update.Key);
						}
					}
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Runs on the thread pool. The setup subscription needs a repository for the setup
		/// channel, an update mode that allows setup updates, and a setup id derivable from the
		/// product id. Packages are observed only at their highest installed version.
		/// </summary>
		private void ObserveUpdates()
		{
			ISetupRepository setupRepository = _setupRepositoryProvider[Installation.Settings.SetupChannel];
			if (setupRepository != null && UpdateMode.IsUpdateModeValidForSetupUpdate(Installation.Settings.UpdateMode) && Installation.ProductId.GetSetupId(out ArtifactId<SetupKey, SetupVersion> setup))
			{
				_setupUpdateSubscription = _setupRepositoryProvider.ObserveUpdates(setupRepository, setup)
					.Subscribe(ProcessSetupUpdate);
			}

			if (PackageRepository != null)
			{
				ArtifactId<PackageKey, SemanticVersion>[] addOns = Installation.AddOns.Select(a => a.Package).OnlyHighestVersions().ToArray();
				_addOnUpdateSubscription = _packageRepositoryProvider.ObserveUpdates(PackageRepository, addOns)
					.Subscribe(async id => await ProcessPackageUpdateAsync(id));
			}
		}

		public override void Cleanup()
		{
			// The subscription fields are assigned inside the background task. Chaining disposal
			// onto that task means a Cleanup that arrives before ObserveUpdates finishes still
			// disposes the subscriptions once they exist.
			_subscribeToUpdatesTask.ContinueWith(_ =>
			{
				_setupUpdateSubscription?.Dispose();
				_addOnUpdateSubscription?.Dispose();
			});

			base.Cleanup();
		}

		private void ProcessSetupUpdate(ArtifactId<SetupKey, SetupVersion> foundUpdate)
		{
			// The lock serialises concurrent setup notifications, and only a strictly newer
			// version replaces the current one. With 2.1 held, a found 2.0 is ignored and a found
			// 2.2 replaces it and is saved.
			lock (_syncroot)
			{
				if (SetupUpdate == null || SetupUpdate.Version < foundUpdate.Version)
				{
					SetupUpdate = foundUpdate;
					Installation.Settings.MostRecentPatch = SetupIdSnapshot.FromId(foundUpdate);
					_settingsProvider.UpdateSettings(settings =>
					{
						// Creates the settings entry for this installation's key if it is missing,
						// before writing the patch into it.
						settings.Installations[Installation.Info.Key()] ??= new InstallationSettings();
						settings.Installations[Installation.Info.Key()].MostRecentPatch = SetupIdSnapshot.FromId(foundUpdate);
						return true;
					}, Installation.Info);
				}
			}
		}

		private async Task ProcessPackageUpdateAsync(ArtifactId<PackageKey, SemanticVersion> id)
		{
			string hashId = id.Key.HashId();
			// A quick exit before the repository fetch. The same test is repeated under the lock
			// because another callback may add this hash while the fetch is awaited.
			if (_availablePackageUpdates.Contains(hashId))
			{
				return;
			}

			SemanticVersion reqInstallerVersion;
			try
			{
				AddOn addon = await _packageRepositoryProvider.GetAddOn(PackageRepository, id.Key, id.Version);
				reqInstallerVersion = addon?.RequiredInstallerVersion;
			}
			catch
			{
				// A failed add-on lookup drops this notification silently; the update is simply
				// not counted.
				return;
			}

			lock (_syncroot)
			{
				if (_availablePackageUpdates.Contains(hashId))
				{
					return;
				}

				// Counted only when the add-on declares a required installer version and this
				// installation's package manager meets it. With 2.0.0 required, 2.1.0 qualifies
				// and 1.9.0 does not; a null requirement is never counted.
				if (reqInstallerVersion != null && _installerVersion >= reqInstallerVersion)
				{
					_availablePackageUpdates.Add(hashId);
					OnPropertyChanged(nameof(PackageUpdateCount));
					// Stores the highest installed version of the matching package under the hash,
					// which is the value RestoreUpdates later compares against.
					var foundAddon = Installation.AddOns
						.Select(a => a.Package)
						.Where(p => p.Key.PackageKeyEquals(id.Key))
						.OnlyHighestVersions()
						.FirstOrDefault();
					if (foundAddon != null)
					{
						if (Installation.Settings.MostRecentUpdates == null)
						{
							Installation.Settings.MostRecentUpdates = new();
						}
						Installation.Settings.MostRecentUpdates[hashId] = foundAddon.Version.ToString();
					}
					_settingsProvider.UpdateSettings(settings =>
					{
						settings.Installations[Installation.Info.Key()] ??= new InstallationSettings();
						// Assigns the installation's own dictionary reference into the settings
						// object being saved.
						settings.Installations[Installation.Info.Key()].MostRecentUpdates = Installation.Settings.MostRecentUpdates;
						return true;
					}, Installation.Info);
				}
			}

		}

		private async Task StartAsync(Installation installation)
		{
			await _installationTarget.Start(installation);
		}

		private async Task OpenAsync(OpenCommandParameter parameter)
		{
			await _installationTarget.Start(parameter.Installation, null, parameter.Project);
		}

		private void Change(Installation installation)
		{
			_navigator.NavigateTo("installation-detail", installation);
		}

		private async Task InstallUpdateAsync(ArtifactId<SetupKey, SetupVersion> setup)
		{
			// The patch flow, in order: blacklist check, duplicate-name check, keep-or-remove
			// choice, add-on selection, availability check, then an installer plan sent to the
			// messenger.
			IProductId productId = setup.ToProductId(_installationProviders);
			var blackListResult = await _blackListChecker.CheckPackageBlackList(productId, Installation);
			// Stops only when a blacklist applied and the user did not explicitly accept it; null
			// counts as refusal.
			if (blackListResult is { blackListUsed: true, userAccepted: null or false })
			{
				return;
			}

			// Refuses the patch if a local installation already has the target product id and the
			// same installation name.
			if (_installationTarget.GetLocalInstallations(false).Any(inst => inst.ProductId.Equals(productId) && inst.Info.Name.EqualsInstallationName(Installation.Info.Name)))
			{
				_dialogService.ShowMessage(Resources.InstallationWithVersionAndNameAlreadyExists, Resources.Error, false, false, MessageBoxImage.Error);
				return;
			}

			var choices = new[] { new KeyValuePair<string, string>("remove", Resources.ChoiceInfo_Patch_Remove), new KeyValuePair<string, string>("keep", Resources.ChoiceInfo_Patch_Keep) };
			string result = await _dialogService.GetChoiceAsync(choices, Resources.Choice_Patch_Title, Resources.Choice_Patch_InfoText);
			if (result == null)
			{
				return;
			}

			// Any answer other than "remove" keeps the old installation.
			bool keepOldInstallation = result != "remove";

			var selectedAddOns = new List<AddOn>();
			// The editor opens only if at least one add-on is installable under the config's
			// NoInstall rule, and cancelling it aborts. If no add-on qualifies, the editor is
			// skipped and selectedAddOns stays empty.
			if (Installation.AddOns.Any(r => !_settingsProvider.GetConfig().NoInstall(r.Package.Key.Id, r.Package.Key.Id2)) &&
				await _navigator.ShowDialogAsync("installation-editor", Resources.Title_InstallationEditor, new InstallationEditorParameters(Installation, selectedAddOns)) is null or false)
			{
				return;
			}

			var unresolved = new List<AddOn>();

			var ot = new ObservableTask(Resources.TaskCheckingAvailability) { SilentCompletion = true };
			// The task is assigned after construction so the lambda can use the ObservableTask's
			// own cancellation token. SendAndWait returning false abandons the patch.
			ot.Task = Task.Run(async () => await CheckAvailability(selectedAddOns, unresolved, ot.CancellationToken));
			bool okay = await Messenger.SendAndWait(ot);

			if (!okay)
			{
				return;
			}

			string additionalMessage = default;
			string linkToInclude = default;
			string linkContent = default;
			// Missing packages do not block the patch. They are reported with a confirmation text
			// so the user can install them manually.
			if (unresolved.Count > 0)
			{
				additionalMessage = Resources.FollowingPackagesCouldNotBeFound + Environment.NewLine + Resources.PleaseTakeNoteAndInstallThemManually;
				linkToInclude = string.Join(Environment.NewLine, unresolved.Select(a => string.Format(Resources.FormatPackage_0_Version_1, a.Name ?? a.Package.Key.DisplayId(), a.Package.Version)));
				linkContent = Resources.IUnderstandAndWillInstallPackagesManually;
			}

			// Fills in missing add-on references before the plan is built from the installation.
			AddReferencesToAddOns(Installation);

			// Packages to drop are the unresolved add-ons plus the blacklist removals. These are
			// excluded from the user's selection, and the blacklist's update packages are
			// appended. Except relies on PackageInfo equality.
			IEnumerable<PackageInfo> uninstall = unresolved.Select(x => new PackageInfo(x)).Concat(blackListResult.removePackages);
			IEnumerable<PackageInfo> selectedPackages = selectedAddOns.Select(x => new PackageInfo(x)).Except(uninstall);
			IEnumerable<PackageInfo> toUpdate = selectedPackages.Concat(blackListResult.updatePackages.Select(x => new PackageInfo(x)));
			InstallerPlan installerPlan = InstallerPlanFactory.Patch(Installation, toUpdate, setup, true, keepOldInstallation, _installationProviders);
			// Once the plan has been processed, the callback refreshes the installation list.
			Messenger.Send(new InstallerPlanMessage(installerPlan, _ => Messenger.Send(new RefreshInstallationsMessage()), additionalMessage: additionalMessage, messageLink: linkToInclude, linkContent: linkContent));
		}

		private void AddReferencesToAddOns(Installation installation)
		{
			// Nothing to do for a null or empty add-on list.
			if (installation.AddOns == null || installation.AddOns.Count == 0)
				return;
			//add references to packages

			foreach (AddOn addOn in installation.AddOns)
			{
				//if the add-on does not hold the references
				//(e.g. because an old version of the app that does not add references to add-ons has been used to install this add-on)
				if (addOn.References == null)
				{
					// Only add-ons without references are filled from the package database;
					// existing references are left untouched.
					addOn.References = _packageDbContext.GetReferencedAddOns(installation, addOn.LocalKey);
				}
			}
		}

		private async Task<bool> CheckAvailability(IList<AddOn> addons, List<AddOn> unresolved, CancellationToken cancellationToken)
		{
			if (addons == null)
			{
				throw new ArgumentNullException(nameof(addons));
			}

			if (unresolved == null)
			{
				throw new ArgumentNullException(nameof(unresolved));
			}

			// Up to ten metadata lookups run at once. Any exception from a lookup marks that
			// add-on unresolved, and the lock is needed because List is not thread-safe. The loop
			// itself is not given the token, so cancellation is observed by each remaining item
			// skipping its lookup.
			await Parallel.ForEachAsync(addons, new ParallelOptions { MaxDegreeOfParallelism = 10 }, async (addon, _) =>
			{
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}

				try
				{
					await PackageRepository.GetMetadataAsync(addon.Package.Key, addon.Package.Version, null, cancellationToken: cancellationToken);
				}
				catch
				{
					lock (unresolved)
					{
						unresolved.Add(addon);
					}
				}
			});

			// Reports false after a cancellation, which the caller treats as abandoning the patch.
			return !cancellationToken.IsCancellationRequested;
		}
	}
}
