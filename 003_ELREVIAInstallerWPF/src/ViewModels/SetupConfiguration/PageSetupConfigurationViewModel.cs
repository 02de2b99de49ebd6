/*
 * Wizard page, built on SetupSelectionViewModel, where the user picks platform, setup, version and
 * channels for a configuration, optionally prefilled from an .installation-config file. Selection
 * changes in four of the lists re-evaluate whether Next is enabled, but only once Execute has
 * stored the wizard host. LoadFromFile drives the selections in order: it sets the platform, waits
 * for Setups to finish, selects the product, waits for Versions, then selects the version and
 * remembers the file's packages. ValidateAsync copies the selections and the remembered packages
 * into the shared ConfigurationParameter for later pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Parameters;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.WPF.ViewModels.SetupConfiguration;

public class PageSetupConfigurationViewModel : SetupSelectionViewModel, IWizardPage
{
	private IWizardHost _wizardHost;
	private ConfigurationParameter _configurationParameter;
	/// <summary>
	/// Holds the packages from an imported file as empty AddOn entries. It stays null until a file
	/// is loaded and is passed on by ValidateAsync.
	/// </summary>
	private IEnumerable<AddOn>? preselectedAddOns;

	public ICommand LoadFromFileCommand { get; }

	public PageSetupConfigurationViewModel(IDialogService dialogService, IDispatcher currentDispatcher, ISetupRepositoryProvider setupRepositoryProvider, IPackageRepositoryProvider packageRepositoryProvider, IEnumerable<IInstallationProvider> installationProviders, ISettingsProvider settingsProvider, IInstallationTarget installationTarget, IInstallationImportExport installationImportExport)
		: base(dialogService, currentDispatcher, setupRepositoryProvider, packageRepositoryProvider, installationProviders, settingsProvider, installationTarget, installationImportExport)
	{
		// Each of these four lists re-checks the Next button when its selection changes. Platforms
		// has no handler here.
		SetupChannels.SelectedItemChanged += delegate
		{
			CheckCanContinue();
		};
		Setups.SelectedItemChanged += delegate
		{
			CheckCanContinue();
		};
		Versions.SelectedItemChanged += delegate
		{
			CheckCanContinue();
		};
		PackageChannels.SelectedItemChanged += delegate
		{
			CheckCanContinue();
		};
		LoadFromFileCommand = new AsyncCommand(LoadFromFile);
	}

	private async Task LoadFromFile()
	{
		if (!_dialogService.SelectFile(out FileInfo file, ".installation-config|*.installation-config"))
		{
			return;
		}
		InstallationConfiguration installationConfiguration;
		SetupId setupId;
		try
		{
			// Any import failure clears the setup and version selections and shows the exception
			// message, then stops loading.
			installationConfiguration = _importExport.ImportInstallationConfiguration(file.FullName);
		}
		catch (Exception ex)
		{
			ResetInputs();
			_dialogService.ShowMessage(ex.Message, Resources.Error);
			return;
		}
		setupId = SetupIdParser.Parse(installationConfiguration.Version);
		// The key's Bit is converted to Architecture by its text. If the text does not match,
		// loading stops silently and leaves earlier selections untouched.
		if (!Enum.TryParse<Architecture>(setupId.Key.Bit.ToString(), out Architecture result))
		{
			return;
		}
		Platforms.SelectedItem = Platforms.Items.FirstOrDefault((Architecture r) => r == result);
		// Polls every 100 ms until the Setups list reports completion. There is no timeout.
		while (!Setups.IsCompleted)
		{
			await Task.Delay(100);
		}
		IProductKey productKey = _installationProviders.GetProductKey(setupId.Key);
		// Matches the product key by Equals. If nothing matches, SelectedItem becomes null, which
		// CanContinue treats as incomplete.
		Setups.SelectedItem = Setups.Items.FirstOrDefault((Selectable<IProductKey> r) => r.Inner.Equals(productKey));
		while (!Versions.IsCompleted)
		{
			await Task.Delay(100);
		}
		SetupVersion version = setupId.Version;
		// Rebuilds the product version from the parsed id's patch, hotfix, build and annotation,
		// then compares it through IEquatable<IProductVersion>.
		IProductVersion productVersion = _installationProviders.GetProductVersion(productKey, version.Patch, version.Hotfix, version.Build, version.Annotation);
		Versions.SelectedItem = Versions.Items.FirstOrDefault((Selectable<IProductId> r) => ((IEquatable<IProductVersion>)r.Inner).Equals(productVersion));
		// Select is deferred, so the AddOn entries are created each time the sequence is
		// enumerated, not here.
		preselectedAddOns = installationConfiguration.Packages.Select((PackageDescription r) => AddOn.CreateEmpty(r.Key, r.Version, r.Key.Id2, null));
	}

	public async Task Execute(object parameter, CancellationToken cancellationToken, IWizardHost host)
	{
		_wizardHost = host;
		_configurationParameter = parameter as ConfigurationParameter;
		// A null parameter, or one of another type, passes a null version to ActivateAsync.
		await ActivateAsync(_configurationParameter?.Version);
		CheckCanContinue();
	}

	public Task Standby()
	{
		return Task.CompletedTask;
	}

	public Task<bool> ValidateAsync()
	{
		// Dereferences the selections and the stored parameter directly. It relies on Execute
		// having received a ConfigurationParameter and on the lists having selections.
		_configurationParameter.AddOnChannel = PackageChannels.SelectedItem.Name;
		_configurationParameter.Architecture = (int)Platforms.SelectedItem;
		_configurationParameter.Setup = Setups.SelectedItem.Inner;
		_configurationParameter.Version = Versions.SelectedItem.Inner;
		// Stays null when no file was imported.
		_configurationParameter.AddOnsFromInstallation = preselectedAddOns;
		return Task.FromResult(true);
	}

	private void CheckCanContinue()
	{
		// Selection events can fire before Execute supplies the host, and they are ignored until
		// then.
		if (_wizardHost == null)
		{
			return;
		}
		if (CanContinue())
		{
			_wizardHost.EnableNext();
		}
		else
		{
			_wizardHost.DisableNext();
		}
	}

	private bool CanContinue()
	{
		// Clears the errors for "Name" before reading HasErrors, so only errors on other
		// properties block continuing.
		ClearErrors("Name");
		return Setups.SelectedItem != null && Versions.SelectedItem != null && SetupChannels.SelectedItem != null && PackageChannels.SelectedItem != null && !HasErrors;
	}

	private void ResetInputs()
	{
		// The platform and channel selections are left unchanged.
		Setups.SelectedItem = null;
		Versions.SelectedItem = null;
	}
}
