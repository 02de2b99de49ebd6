/*
 * Runs the add-on selection step of a new-installation wizard. Execute loads the packages of the
 * chosen channel. It prefers browse data and falls back to querying the channel's repository,
 * drops packages the config hides or marks as not installable, and builds the tree. On confirm,
 * ValidateAsync gathers the checked add-ons and finds listed packages that satisfy their unmet
 * references. It asks the user to accept these, writes the final list into the shared parameter,
 * then creates the installation plan. Execute must run first, because it sets the host, parameter
 * and tree that later calls dereference with null-forgiving operators.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.ApplicationStates;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels.AddOnTree;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.ComponentModel;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using System.Text;
using System.Windows;

namespace ELREVIA.Installer.WPF.ViewModels.NewInstallation;

public partial class AddOnSelectionViewModel : ViewModelBase, IActivatable, IWizardPage
{
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly INewInstallationService _newInstallationService;
    private readonly IDialogService _dialogService;
    private readonly ISettingsProvider _settingsProvider;

    private IWizardHost? _wizardHost;

    private AddOnTreeViewModel? _treeViewModel;

    [ObservableProperty]
    public bool isLoadingWheelVisible;

    /// <summary>
    /// Set in Execute and later changed in InstallAddOns, so the plan is created from the list the
    /// user confirmed.
    /// </summary>
    private NewInstallationParameter _newInstallationParameter;

    public AddOnSelectionViewModel(
        IPackageRepositoryProvider packageRepositoryProvider,
        INewInstallationService newInstallationService,
        IDialogService dialogService,
        ISettingsProvider settingsProvider)
    {
        _packageRepositoryProvider = packageRepositoryProvider;
        _newInstallationService = newInstallationService;
        _dialogService = dialogService;
        _settingsProvider = settingsProvider;
    }


    public AddOnTreeViewModel? TreeViewModel
    {
        get => _treeViewModel;
        private set => SetProperty(ref _treeViewModel, value);
    }

    /// <summary>
    /// Does nothing; all loading happens in Execute once the host is known.
    /// </summary>
    public Task ActivateAsync(object? parameter)
    {
        return Task.CompletedTask;
    }

    public async Task Execute(object? parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        IsLoadingWheelVisible = true;
        _wizardHost = host;
        // The cast throws InvalidCastException if the wizard passes anything other than a
        // NewInstallationParameter.
        _newInstallationParameter = (NewInstallationParameter)parameter!;

        _wizardHost.SetButtonText(Resources.Install);

        // The tree is created before packages arrive, so the page has a tree object while the
        // fetch is awaited.
        TreeViewModel = new AddOnTreeViewModel(
            requires64Bit: _newInstallationParameter.Architecture == Architecture.X64,
            new AddOnTreeSelectParameter { SelectAll = true, SelectFromConfiguration = true },
            settingsProvider: _settingsProvider);

        var packagesFromServer = await _packageRepositoryProvider.GetBrowseDataAsync(_newInstallationParameter.AddOnChannel, cancellationToken: cancellationToken);

        // A null result from browse data triggers a direct query of the channel repository
        // instead.
        if (packagesFromServer != null)
        {
            var allAddOns = packagesFromServer
                .SelectMany(x => x.Collection)
                .Select(x => new PackageInfo(x));

            CreateTreeView(allAddOns);
        }
        else
        {
            var packageRepository = _packageRepositoryProvider[_newInstallationParameter.AddOnChannel];
            var allAddOns = await _packageRepositoryProvider.GetAllAddOns(packageRepository, null, cancellationToken);

            CreateTreeView(allAddOns.Select(x => new PackageInfo(x)));
        }

        IsLoadingWheelVisible = false;
    }

    private void CreateTreeView(IEnumerable<PackageInfo> packagesFromServer)
    {
        var config = _settingsProvider.GetConfig();
        // Only packages neither hidden nor marked no-install by the config reach the tree.
        var allAddOns = packagesFromServer
            .Where(x => !config.HideInUI(x.Key.Id, x.Key.Id2) && !config.NoInstall(x.Key.Id, x.Key.Id2))
            .ToList();
        TreeViewModel!.CreateAddOnTreeFromInstallationConfig(_newInstallationParameter.PackagesToInstall, allAddOns, areWarningsVisible: true);
        // Every checked change in the tree re-evaluates whether Next is enabled.
        TreeViewModel!.AddOnCheckedUpdated += (_, _, _) => OnNodePropertyChanged();
    }

    Task IWizardPage.Standby()
    {
        return Task.CompletedTask;
    }

    public async Task<bool> ValidateAsync()
    {
        // The host is closed whatever the user answers. If the missing-reference dialog is
        // declined, no plan is created, yet true is still returned.
        var addOnsInstalled = InstallAddOns();
        _wizardHost!.Close();

        if (!addOnsInstalled)
        {
            return true;
        }

        await _newInstallationService.CreateNewInstallationPlanAsync(_newInstallationParameter);

        return true;
    }


    public void Standby()
    {
    }

    private bool InstallAddOns()
    {
        // Flattens top-level add-ons and their direct children only, sorted by newest version
        // first. As a result, the first match found in GetMissingReferencesToSelect is the highest
        // version in range.
        var addOns = TreeViewModel!.AddOns
            .SelectMany(addOn => Enumerable.Concat(new[] { addOn }, addOn.Children))
            .OrderByDescending(a => a.PackageInfo.Version, PackageHandler.Bare.VersionComparer)
            .ToList();

        // Indeterminate (null) checks and add-ons without a version are not selected.
        var selectedAddOns = addOns.Where(addOn =>
        {
            if (addOn.IsChecked.HasValue)
            {
                return addOn.IsChecked.Value && addOn.Version != null;
            }

            return false;
        }).Select(addOn => addOn.PackageInfo).ToList();

        var addOnsToSelect = GetMissingReferencesToSelect(selectedAddOns, addOns.Select(x => x.PackageInfo).ToList());

        if (addOnsToSelect.Any())
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine(Resources.MissingReferences);
            stringBuilder.AppendLine(Resources.MarkedAddOns);
            stringBuilder.AppendLine();
            foreach (var missingReference in addOnsToSelect)
            {
                stringBuilder.AppendLine("\t-" + (missingReference.Name ?? missingReference.Key.DisplayId()) + ", " + missingReference.Version);
            }

            var dialogResult = _dialogService.ShowModalMessage(stringBuilder.ToString().TrimEnd(), MessageBoxImage.Warning);

            // Both false and null dialog results abort.
            if (dialogResult != true)
            {
                return false;
            }
        }

        // Confirmed additions are appended after the user's own selection.
        _newInstallationParameter.PackagesToInstall = selectedAddOns.Concat(addOnsToSelect).ToList();

        return true;
    }

    private List<PackageInfo> GetMissingReferencesToSelect(List<PackageInfo> selectedAddOns, List<PackageInfo> allAddOns)
    {
        var missingReferences = new List<PackageReference>();
        foreach (var addOn in selectedAddOns
                     .Where(s => s.Status.References != null))
        {
            foreach (var reference in addOn.Status.References!)
            {
                // A reference counts as met only by a selected add-on with an equal key and a
                // version in range. References of add-ons added here are not checked again.
                if (!selectedAddOns.Any(a => a.Key.Equals(reference.Key) && a.Version.MatchesRange(reference)))
                {
                    missingReferences.Add(reference);
                }
            }
        }


        // Two references that resolve to the same PackageInfo instance yield a single entry.
        var missingAddOns = new HashSet<PackageInfo>();
        foreach (var missingReference in missingReferences)
        {
            // Because allAddOns is newest first, a reference in range of both 2.0 and 2.1 resolves
            // to 2.1. References with no match in the list are silently dropped.
            var matchingAddOn =
                allAddOns.FirstOrDefault(x => x.Key.PackageKeyEquals(missingReference.Key) && x.Version.MatchesRange(missingReference));

            if (matchingAddOn != null)
            {
                missingAddOns.Add(matchingAddOn);
            }
        }

        return missingAddOns.ToList();
    }

    private void OnNodePropertyChanged()
    {
        // Only enabled top-level nodes are considered. All checked enables Next, and all unchecked
        // disables it. A mix, or any indeterminate node, falls through to enable. With no enabled
        // nodes, the first All is true, so Next is enabled.
        if (TreeViewModel!.AddOns.Where(a => a.IsEnabled).All(a => a.IsChecked.HasValue && a.IsChecked.Value))
        {
            _wizardHost!.EnableNext();
        }
        else if (TreeViewModel!.AddOns.Where(a => a.IsEnabled).All(a => a.IsChecked.HasValue && !a.IsChecked.Value))
        {
            _wizardHost!.DisableNext();
        }
        else
        {
            _wizardHost!.EnableNext();
        }
    }
}
