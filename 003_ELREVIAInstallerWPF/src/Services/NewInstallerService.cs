/*
 * Builds an installer plan for a new installation, sends it through the messenger and handles the
 * result once the plan reports back. CreateNewInstallationPlanAsync puts together a create action,
 * plus an install-packages action when packages were chosen, and sends both with a completion
 * callback. When the plan succeeds, the callback looks up the new local installation, saves its
 * update mode in settings and may offer to go to the updates page. The callback then sends
 * RefreshInstallationsMessage, whether or not the plan succeeded.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using CommunityToolkit.Mvvm.Messaging;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using System.Reactive.Linq;
using System.Windows;

namespace ELREVIA.Installer.WPF.Services
{
	public class NewInstallerService : INewInstallationService
    {
		private readonly IMessenger _messenger;

		private readonly IInstallationTarget _installationTarget;

		private readonly ISettingsProvider _settingsProvider;

		private readonly IPackageRepositoryProvider _packageRepositoryProvider;

		private readonly IDialogService _dialogService;

		private readonly INavigator _navigator;

		public NewInstallerService(IMessenger messenger, IInstallationTarget installationTarget, ISettingsProvider settingsProvider, IPackageRepositoryProvider packageRepositoryProvider, IDialogService dialogService, INavigator navigator)
        {
			_messenger = messenger;
			_installationTarget = installationTarget;
			_settingsProvider = settingsProvider;
			_packageRepositoryProvider = packageRepositoryProvider;
			_dialogService = dialogService;
			_navigator = navigator;
		}

		public Task CreateNewInstallationPlanAsync(NewInstallationParameter parameter)
		{
			// The boolean argument is true only when PackagesToInstall holds at least one item.
			CreateInstallationAction createInstallationAction = new CreateInstallationAction(parameter.Version, null, parameter.InstallationName, parameter.SetupChannel, parameter.PackagesToInstall != null && parameter.PackagesToInstall.Any(), silent: false, installServices: true, parameter.AddOnChannel)
			{
				SeparateRepositories = parameter.SeparateRepositories
			};
			List<IInstallerAction> actions = new List<IInstallerAction> { createInstallationAction };
			// A null or empty package list leaves the plan with the create action alone. Otherwise
			// AddOnChannel selects the repository, and that repository's Name is passed to the
			// install action.
			if (parameter.PackagesToInstall != null && parameter.PackagesToInstall.Count > 0)
			{
				IPackageRepository packageRepository = _packageRepositoryProvider[parameter.AddOnChannel];
				InstallPackagesAction installPackagesAction = new InstallPackagesAction(parameter.PackagesToInstall, null, packageRepository.Name, includeDependencies: true, silent: false)
				{
					Requires64Bit = parameter.Architecture == Architecture.Bit64
				};
				actions.Add(installPackagesAction);
			}
			InstallerPlan plan = new InstallerPlan(actions, Resources.NewInstallation);
			// The callback runs later, so the Task returned below is already complete and does not
			// wait for the installation itself.
			_messenger.Send(new InstallerPlanMessage(plan, async delegate (bool successful)
			{
				if (!successful)
				{
					_messenger.Send(new RefreshInstallationsMessage());
				}
				else
				{
					Installation newInstallation;
					// First throws if no matching installation exists. The catch then only
					// refreshes, leaving settings and updates untouched.
					try
					{
						newInstallation = GetNewInstallation(parameter.Version, parameter.InstallationName);
					}
					catch
					{
						_messenger.Send(new RefreshInstallationsMessage());
						return;
					}
					UpdateSettingInstallation(newInstallation, parameter.UpdateMode);
					await AutoUpdateAfterInstallation(newInstallation, parameter.AddOnChannel);
					_messenger.Send(new RefreshInstallationsMessage());
				}
			}));
			return Task.CompletedTask;
		}

		private Installation GetNewInstallation(IProductId productId, string? installationName)
		{
			IEnumerable<Installation> installations = from x in _installationTarget.GetLocalInstallations()
				where x.ProductId.Equals(productId)
				select x;
			// An explicit name must match exactly. Without one, a modular product matches
			// "Default" ignoring case, for example "default", while any other product matches the
			// installation whose name is null.
			return ((installationName != null) ? installations.First((Installation x) => x.Info.Name.Equals(installationName)) : (productId.IsModular ? installations.First((Installation x) => x.Info.Name.Equals("Default", StringComparison.InvariantCultureIgnoreCase)) : installations.First((Installation x) => x.Info.Name == null)));
		}

		private void UpdateSettingInstallation(Installation newInstallation, UpdateMode.Mode updateMode)
		{
			_settingsProvider.UpdateSettings(delegate(Settings s)
			{
				// If settings hold no entry for this installation's key, its update mode is not
				// set.
				if (s.Installations.TryGetValue(newInstallation.Info.Key(), out InstallationSettings value))
				{
					value.UpdateMode = updateMode;
				}
				return true;
			}, newInstallation.Info);
		}

		private async Task AutoUpdateAfterInstallation(Installation newInstallation, string addOnChannel)
		{
			if (_settingsProvider.GetSettings().AutoUpdateAfterInstallation)
			{
				List<ArtifactId<PackageKey, SemanticVersion>> availableUpdates = new List<ArtifactId<PackageKey, SemanticVersion>>();
				// The add-on list is built with ToList before the loop, so each iteration awaits
				// over a fixed set of packages.
				foreach (ArtifactId<PackageKey, SemanticVersion> addOn in (from addOn in newInstallation.AddOns
						select addOn.Package).OnlyHighestVersions().ToList())
				{
					IPackageRepository packageRepository = _packageRepositoryProvider[addOnChannel];
					// Takes the highest version in the repository using the repository's comparer.
					// For example, installed 1.2.0 with 1.1.0 and 1.3.0 available gives 1.3.0,
					// which counts as an update.
					SemanticVersion version = await packageRepository.EnumerateVersions(addOn.Key).Select((ArtifactId<PackageKey, SemanticVersion> id) => id.Version).Max(packageRepository.ArtifactHandler.VersionComparer);
					if (version > addOn.Version)
					{
						availableUpdates.Add(addOn);
					}
				}
				// The prompt appears only when updates exist, and navigation continues only when
				// the answer is exactly true.
				if (availableUpdates.Any() && _dialogService.ShowMessage(Resources.UpdateFoundAfterInstallation, Resources.Updates, isCancellable: false, isYesNo: true, MessageBoxImage.Asterisk) == true)
				{
					// Clears any earlier handler first, because registering the same recipient
					// twice for one message type throws in this messenger.
					_messenger.Unregister<NavigationMessage>(this);
					// This one-shot handler must be registered before NavigateTo below so that it
					// does not miss the detail page's PageChange event.
					_messenger.Register(this, delegate(object _, NavigationMessage message)
					{
						if (message.Key == "installation-detail" && message.Event == NavigationEvent.PageChange)
						{
							_messenger.Unregister<NavigationMessage>(this);
							_messenger.Send(new NavigationRequestMessage("updates", NavigationRequest.Perspective));
						}
					});
					_navigator.NavigateTo("installation-detail", newInstallation);
				}
			}
		}
    }
}
