/*
 * Creates a product installation from a CreateInstallationAction in one of two ways. If the
 * product is not yet installed locally, it downloads and runs a setup. If a modular product is
 * already installed, it adds another named installation folder beside it. RunInternal validates
 * and normalizes the action, picks a path and finally stores the installation's settings, while
 * the helpers report failures by setting the task description through Fail and returning false or
 * null. The setup path runs in a fixed order: choose the product variant, fetch and lock the setup
 * file, confirm with the user, install, then unlock and delete the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Filesystem;
using ELREVIA.Installer.Utils;

using CommunityToolkit.Mvvm.Messaging;

using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Setup.SearchCriteria;

namespace ELREVIA.Installer.WPF.Services;

internal sealed class CreateInstallationActionRunner : InstallationActionRunnerBase<CreateInstallationAction>
{
	private readonly IInstallationTarget _installationTarget;
	private readonly ISetupRepositoryProvider _setupRepositoryProvider;
	private readonly IEnumerable<IInstallationProvider> _installationProviders;
	private readonly IPackageManagerService _packageManagerService;
	private readonly IPackageManagerSelfUpdater _packageManagerSelfUpdater;
	private readonly IDialogService _dialogService;
	private readonly ISettingsProvider _settingsProvider;
	private readonly IShellService _shellService;
	private readonly ILockFileService _lockFileService;

	protected override string TaskName => Resources.Title_SoftwareInstallation;

	public CreateInstallationActionRunner(
		IInstallationTarget installationTarget,
		ISetupRepositoryProvider setupRepositoryProvider,
		IEnumerable<IInstallationProvider> installationProviders,
		IPackageManagerService packageManagerService,
		IPackageManagerSelfUpdater packageManagerSelfUpdater,
		IDialogService dialogService,
		ISettingsProvider settingsProvider,
		IMessenger messenger,
		IShellService shellService,
		ILockFileService lockFileService)
		: base(messenger)
	{
		_installationTarget = installationTarget;
		_setupRepositoryProvider = setupRepositoryProvider;
		_installationProviders = installationProviders;
		_packageManagerService = packageManagerService;
		_packageManagerSelfUpdater = packageManagerSelfUpdater;
		_dialogService = dialogService;
		_settingsProvider = settingsProvider;
		_shellService = shellService;
		_lockFileService = lockFileService;
	}

	/// <summary>
	/// Returns true only after the settings are saved; a false result normally leaves the reason in
	/// the task description, except on an early cancellation.
	/// </summary>
	protected override async Task<bool> RunInternal(CreateInstallationAction cia, ObservableTask observable)
	{
		if (observable.CancellationToken.IsCancellationRequested)
		{
			return false;
		}

		// The product id string is parsed by the installation providers; null means none of them
		// could parse it.
		var productId = _installationProviders.ParseProductId(cia.ProductId);
		if (productId is null)
		{
			return Fail(observable, string.Format(Resources.Error_CannotParseProductId_0, cia.ProductId));
		}

		// Check whether any installation with the desired version exists already, if not a new setup needs to be installed
		var targetInstallation = _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.ProductId.Equals(productId));
		// A channel is only needed to fetch a setup, and a setup is fetched only when no local
		// installation of this product exists.
		if (targetInstallation is null && cia.Channel is null)
		{
			return Fail(observable, string.Format(Resources.Error_0_MustNotBeNullIfNewSetupIsInstalled, nameof(cia.Channel)));
		}

		cia.InstallationName = cia.InstallationName?.Trim();

		// Normalize whitespace/case
		if (string.IsNullOrEmpty(cia.InstallationName) || string.Equals(cia.InstallationName, "Default", StringComparison.OrdinalIgnoreCase))
		{
			// Example: " default " is trimmed to "default", matches case-insensitively and becomes
			// "Default"; an empty or null name also becomes "Default".
			cia.InstallationName = "Default";
		}

		if (!productId.IsModular)
		{
			// Non-modular installations don't support a name
			cia.InstallationName = null;
		}

		// There are three cases: nothing installed yet runs the setup, an installed modular
		// product gets another named folder, and an installed non-modular product cannot be
		// installed twice, so it fails.
		if (targetInstallation is null)
		{
			targetInstallation = await CreateNewInstallationAsync(cia, observable);
		}
		else if (targetInstallation.ProductId.IsModular)
		{
			targetInstallation = await HandleModularProductId(targetInstallation, observable, cia);
			if (targetInstallation is null)
			{
				return false;
			}
		}
		else
		{
			return Fail(observable, Resources.ErrorSelectedVersionAllreadyInstalled);
		}

		if (targetInstallation is null)
		{
			return false;
		}

		// Passes the resulting root directory back to the caller through the action object.
		cia.OutputInstallationPath = targetInstallation.Info.AdditionalRootDirectory;

		// From here on the work is committed, so cancellation is turned off before the settings
		// are written.
		observable.CanCancel = false;
		observable.Description = Resources.TaskDesc_UpdatingSettings;
		// Stores the installation's settings, including the channels set by the helpers, under the
		// key built from its Info, replacing any entry with that key.
		_settingsProvider.UpdateSettings(settings =>
		{
			settings.Installations[targetInstallation.Info.Key()] = targetInstallation.Settings;
			return true;
		}, targetInstallation.Info);

		return true;
	}

	/// <summary>
	/// Adds a named folder to an installed modular product, builds its plug-in cache and sets its
	/// channels; it returns null on any failure.
	/// </summary>
	private async Task<Installation?> HandleModularProductId(Installation targetInstallation, ObservableTask observable, CreateInstallationAction cia)
	{
		targetInstallation = await CreateInstallationFolder(targetInstallation, cia.InstallationName, observable);
		if (targetInstallation is null)
		{
			// This replaces any reason set inside CreateInstallationFolder with the migration
			// error message.
			observable.Description = Resources.Error_FailedToMigrateToInstallationFolder;
			return null;
		}

		observable.Description = "Building plugin cache";
		observable.CanCancel = false;
		// Whether the cache is built elevated follows the elevation of the current process.
		if (!PlugInCacheUtils.CreatePlugInCache(targetInstallation.Info, _shellService, _shellService.IsElevated()))
		{
			observable.Description = "Plugin cache could not be created";
			return null;
		}

		targetInstallation.Settings.SetupChannel = cia.Channel;
		// An add-on channel given in the action wins; otherwise the default of the first provider
		// that can handle this installation is used, or null if none can.
		targetInstallation.Settings.AddOnChannel = !string.IsNullOrEmpty(cia.AddOnChannel) ? cia.AddOnChannel : _installationProviders.FirstOrDefault(p => p.CanHandle(targetInstallation.Info))?.DefaultAddOnChannel;
		return targetInstallation;
	}

	/// <summary>
	/// Runs the setup, finds the resulting local installation by product id and updates its package
	/// manager. If a modular product was asked for a different name, it is also moved into a folder
	/// with that name.
	/// </summary>
	private async Task<Installation?> CreateNewInstallationAsync(CreateInstallationAction cia, ObservableTask observable)
	{
		if (!await InstallSetupTask(cia, observable).ConfigureAwait(false))
		{
			return default;
		}

		// The id is parsed again from the action's string, since InstallSetupTask does not return
		// the id it installed.
		var productId = _installationProviders.ParseProductId(cia.ProductId);

		// Verify installation exists
		var targetInstallation = _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.ProductId.Equals(productId));
		if (targetInstallation is null)
		{
			Fail(observable, Resources.Error_NewInstallationWasNotFound);
			return default;
		}

		await UpdatePackageManagerIfNecessary(targetInstallation, cia, observable);

		// Example: the setup created an installation named "Default" but the action asked for
		// "Test". If the installation has no additional folders yet, it is migrated into a folder
		// named "Test" and then looked up again.
		if (targetInstallation.ProductId.IsModular && cia.InstallationName != null && targetInstallation.Info.Name != cia.InstallationName)
		{
			if (!await MigrateIfNecessary(targetInstallation, observable, cia.InstallationName).ConfigureAwait(false))
			{
				return default;
			}

			// The list is queried again, this time also requiring the requested name; no match
			// leaves null with the folder error set.
			targetInstallation = _installationTarget.GetLocalInstallations().FirstOrDefault(i => i.ProductId.Equals(productId) && i.Info.Name == cia.InstallationName);
			if (targetInstallation is null)
			{
				Fail(observable, Resources.Error_InstallationFolderWasNotCreated);
			}
		}

		if (targetInstallation is not null)
		{
			targetInstallation.Settings.SetupChannel = cia.Channel;
			targetInstallation.Settings.AddOnChannel = !string.IsNullOrEmpty(cia.AddOnChannel) ? cia.AddOnChannel : _installationProviders.FirstOrDefault(p => p.CanHandle(targetInstallation.Info))?.DefaultAddOnChannel;
		}

		return targetInstallation;
	}

	/// <summary>
	/// Makes sure the existing installation lives in an additional folder, migrating it to
	/// "Default" if it has none, then creates a new folder with the given name. A null result from
	/// creating the folder is reported as that folder already existing.
	/// </summary>
	private async Task<Installation?> CreateInstallationFolder(Installation existingInstallation, string installationName, ObservableTask observable)
	{
		if (string.IsNullOrEmpty(installationName))
		{
			Fail(observable, Resources.Error_InstallationNameMustBeSpecified);
			return null;
		}

		if (!await MigrateIfNecessary(existingInstallation, observable).ConfigureAwait(false))
		{
			return null;
		}

		observable.Description = Resources.TaskDesc_CreatingInstallationDirectory;
		var installation = await existingInstallation.CreateInstallationFolder(installationName, _packageManagerService);
		if (installation is null)
		{
			Fail(observable, string.Format(Resources.Error_InstallationFolder_0_AlreadyExists, installationName));
		}

		return installation;
	}

	/// <summary>
	/// Only modular installations get a package manager self-update, and only if the action does
	/// not opt out. The add-on channel is filled from the provider default only when it is still
	/// null, and the update is awaited until all its tasks complete.
	/// </summary>
	private async Task UpdatePackageManagerIfNecessary(Installation targetInstallation, CreateInstallationAction cia, ObservableTask observable)
	{
		if (!cia.NoPackageManagerUpdate && targetInstallation.ProductId.IsModular)
		{
			targetInstallation.Settings.AddOnChannel ??= _installationProviders.FirstOrDefault(p => p.CanHandle(targetInstallation.Info))?.DefaultAddOnChannel;

			observable.Description = Resources.UpdatingPackageManager;
			await _packageManagerSelfUpdater.UpdatePackageManager(new[] { targetInstallation }).WhenAllCompleted();
		}
	}

	/// <summary>
	/// Migration counts as done once the installation has any additional folder, so a repeated call
	/// just returns true and the name only matters on the first migration.
	/// </summary>
	private async Task<bool> MigrateIfNecessary(Installation targetInstallation, ObservableTask observable, string installationName = "Default")
	{
		var hasSubFolders = targetInstallation.GetAdditionalFolders().Any();
		if (hasSubFolders)
		{
			// Skip migration if already done
			return true;
		}

		observable.Description = string.Format(Resources.TaskDesc_MigratingToInstallationFolder_0, installationName);

		observable.CanCancel = false;
		// If the installation's package manager is running, the user is shown a message about
		// terminating those processes before the migration goes ahead.
		if (_packageManagerService.IsRunning(targetInstallation, out var processes))
		{
			await _dialogService.ShowTerminateProcessesMessage(processes, Resources.Title_SoftwareInstallation);
		}

		var migrated = await _packageManagerService.MigrateToAdditionalFolder(targetInstallation, installationName).ConfigureAwait(false);
		// Fail always returns false, so this yields the migration result and sets the reason when
		// it failed.
		return migrated || Fail(observable, Resources.Error_FailedToMigrateToInstallationFolder);
	}

	/// <summary>
	/// Fetches and runs the setup for the action's product and channel. It returns false on
	/// cancellation, on an unknown channel or missing setup file, when the user refuses, or when
	/// the install fails.
	/// </summary>
	private async Task<bool> InstallSetupTask(CreateInstallationAction cia, ObservableTask observable)
	{
		if (observable.CancellationToken.IsCancellationRequested)
		{
			return false;
		}

		observable.OnProgress(0, null, null, null); // Set indeterminate progress
		observable.Description = string.Format(Resources.TaskDesc_RetrievingSetup_0, cia.ProductId);
		// This is only reached when no local installation exists, a case where RunInternal has
		// already required a non-null channel.
		var setupRepository = _setupRepositoryProvider[cia.Channel];
		if (setupRepository is null)
		{
			return Fail(observable, string.Format(Resources.InvalidSetupChannel0, cia.Channel));
		}

		var productId = _installationProviders.ParseProductId(cia.ProductId);
		// Depending on NoPackages, the product may be swapped for its essentials-only or default
		// variant.
		productId =
			await GetMatchingProductId(cia, productId, setupRepository);

		productId.GetSetupId(out var setupId);

		var setup = await GetSetup(setupRepository, setupId, observable);
		if (!File.Exists(setup))
		{
			return Fail(observable, string.Format(Resources.SetupFileNotFound0, setup));
		}

		if (!await _dialogService.ConfirmStartExecutable(setup, observable))
		{
			return Fail(observable, Resources.InstallationAbortedByUser);
		}

		// Checked again because cancellation may have been requested during the download or while
		// the confirmation was open.
		if (observable.CancellationToken.IsCancellationRequested)
		{
			return false;
		}

		observable.OnProgress(0, null, null, null); // Set indeterminate progress
		observable.Description = string.Format(Resources.TaskDesc_Installing_0, cia.ProductId);
		// The installer cannot be cancelled midway; cancel is re-enabled after it returns and the
		// setup file has been unlocked and deleted.
		observable.CanCancel = false;
		var success = await _installationTarget.InstallAsync(setup, productId, productId.IsModular,
			cia.TargetLocation, cia.InstallationName, cia.Silent,
			cia.NoPackages, cia.SeparateRepositories, cia.InstallServices
  		).ConfigureAwait(false);

		_lockFileService.Unlock(setup);

		await FileUtils.DeleteFile(setup);

		observable.CanCancel = true;
		// On failure the message names the installed product's key and version.
		return success || Fail(observable, string.Format(Resources.InstallOfSetupKey0Version1Failed, productId.KeyString, productId.VersionString));
	}

	/// <summary>
	/// Gets the setup file through the provider, using the task's progress and cancellation, and
	/// locks the file only if it exists.
	/// </summary>
	private async Task<string> GetSetup(ISetupRepository setupRepository, Deployment.Repository.ArtifactId<SetupKey, SetupVersion> setupId, ObservableTask observable)
	{
		var setup = await _setupRepositoryProvider.GetSetup(setupRepository, setupId, observable, observable.CancellationToken).ConfigureAwait(false);
		if (File.Exists(setup))
		{
			_lockFileService.Lock(setup);
		}

		return setup;
	}

	/// <summary>
	/// Picks the variant that matches NoPackages, and swaps only when that counterpart's setup
	/// exists in the repository. A full product with an essentials-only counterpart becomes that
	/// counterpart when no packages are wanted. An essentials-only product becomes its default
	/// counterpart when packages are wanted.
	/// </summary>
	private async Task<IProductId> GetMatchingProductId(CreateInstallationAction cia, IProductId productId, ISetupRepository setupRepository)
	{
		if (cia.NoPackages && productId.SupportsEssentialsOnly() && !productId.IsEssentialsOnly())
		{
			var essentialsOnlyCounterpart = _installationProviders.GetEssentialsOnly(productId);
			if (essentialsOnlyCounterpart is not null)
			{
				essentialsOnlyCounterpart.GetSetupId(out var essentialsSetupId);
				if (await _setupRepositoryProvider.SetupExists(setupRepository, essentialsSetupId))
				{
					return essentialsOnlyCounterpart;
				}
			}
		}

		if (!cia.NoPackages && productId.IsEssentialsOnly())
		{
			var defaultCounterpart = _installationProviders.GetDefaultProduct(productId);
			if (defaultCounterpart is not null)
			{
				defaultCounterpart.GetSetupId(out var defaultSetupId);
				if (await _setupRepositoryProvider.SetupExists(setupRepository, defaultSetupId))
				{
					return defaultCounterpart;
				}
			}
		}

		return productId;
	}
}
