/*
 * Lets the user pick add-ons from the chosen channel on one wizard page, then checks their
 * dependencies before the wizard moves on. Execute builds the add-on tree from the channel's
 * browse data, or, if there is none, by enumerating the repository's keys and versions. It also
 * builds a second tree that tracks the checked nodes. ValidateAsync and VerifyCommand run
 * dependency resolution as a wizard task, which fills the missing-reference and unvalidated
 * collections and may show a warning. Once accepted, the selection is written to the configuration
 * parameter. Execute must run first, because it sets TreeViewModel and _wizardHost.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ConcurrentCollections;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.ViewModels.AddOnTree;
using ELREVIA.Installer.WPF.ViewModels.Parameters;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using ELREVIA.Installer.WPF.Views.SetupConfiguration;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.Utils.AddOnTree;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using PackageKey = Deployment.Repository.Package.PackageKey;
using ELREVIA.Installer.Models;
using Deployment.Repository.Metadata;
using Deployment.Search.Package;
using PackageBrowseData = Deployment.Repository.Package.PackageBrowseData;
using CommunityToolkit.Mvvm.Input;
using StringComparer = ELREVIA.Installer.WPF.ViewModels.AddOnTree.StringComparer;

namespace ELREVIA.Installer.WPF.ViewModels.SetupConfiguration;

public class PageAddOnConfigurationViewModel : ViewModelBase, IWizardPage
{

    /// <summary>
    /// Tree of every offered add-on and its versions; the user checks nodes here.
    /// </summary>
    private AddOnTreeViewModel? _treeViewModel;
    /// <summary>
    /// Second tree that lists only the checked nodes, with remove buttons instead of checkboxes.
    /// </summary>
    private AddOnTreeViewModel? _selectedAddOnsTreeViewModel;
    private bool _isLoadingWheelVisible = true;
    private bool _isResolveReferencedVisible = false;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly ILocalPackageHandler _localPackageHandler;
    private readonly IDialogService _dialogService;
    private ConfigurationParameter? _configurationParameter;
    /// <summary>
    /// Uses the add-on equality comparer, so a dependency reached from several selected add-ons is
    /// listed and selected once.
    /// </summary>
    private readonly HashSet<AddOn> _missingReferences = new(AddOnExtensions.AddOnEqualityComparer);
    private readonly List<Models.PackageInfo> _addOnsWithoutReferences = new();
    /// <summary>
    /// Channel the current tree was built for; Execute compares it with the incoming channel to
    /// decide whether to rebuild.
    /// </summary>
    private string? _addOnChannel;
    private readonly Config? _config;
    private readonly ISettingsProvider _settingsProvider;
    private IWizardHost? _wizardHost;
    /// <summary>
    /// Null when the provider returned no browse data; in that case the tree comes from repository
    /// keys and AddMissingDependencies skips resolution.
    /// </summary>
    private List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>>? _browseDataList;
    /// <summary>
    /// Matched with PackageKeyEquals against checked child nodes to find the selected versions of
    /// this package.
    /// </summary>
    private readonly PackageKey KeyLicenseProviderEnabler = new PackageKey
        {
            Id = Guid.Parse("9414C814-DC18-47CF-B950-239A65A0FE2E"),
            Id2 = "ELREVIA.LicenseProviderEnabler"
        };
    /// <summary>
    /// Execute clears it on every visit; only CreateAddOnsTreeFromPackageKeys sets it again, when
    /// the repository yields no packages.
    /// </summary>
    private bool _isBrowseDataNotAvailable = true;

    public ICommand VerifyCommand { get; }
    
    public AddOnTreeViewModel? TreeViewModel {
        get => _treeViewModel;
        set => SetProperty(ref _treeViewModel, value);
    }
    
    public AddOnTreeViewModel? SelectedAddOnsTreeViewModel {
        get => _selectedAddOnsTreeViewModel;
        set => SetProperty(ref _selectedAddOnsTreeViewModel, value);
    }

    public bool IsLoadingWheelVisible {
        get => _isLoadingWheelVisible;
        set => SetProperty(ref _isLoadingWheelVisible, value);
    }
    
    public bool IsResolveReferencedVisible {
        get => _isResolveReferencedVisible;
        set => SetProperty(ref _isResolveReferencedVisible, value);
    }
    
    public bool IsBrowseDataNotAvailable {
        get => _isBrowseDataNotAvailable;
        set => SetProperty(ref _isBrowseDataNotAvailable, value);
    }

    public PageAddOnConfigurationViewModel(IPackageRepositoryProvider packageRepositoryProvider,
                                           ILocalPackageHandler localPackageHandler,
                                           IDialogService dialogService,
                                           ISettingsProvider settingsProvider)
    {
        _packageRepositoryProvider = packageRepositoryProvider;
        _localPackageHandler = localPackageHandler;
        _dialogService = dialogService;
        _settingsProvider = settingsProvider;
        _config = _settingsProvider.GetConfig();
        VerifyCommand = new AsyncCommand(VerifyReferences);
    }

    /// <summary>
    /// Reuses the existing tree and its selection when the channel is unchanged, so going back and
    /// forth keeps the user's choices.
    /// </summary>
    public async Task Execute(object? parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        IsBrowseDataNotAvailable = false;
        IsLoadingWheelVisible = true;
        _wizardHost = host;
        _configurationParameter = parameter as ConfigurationParameter;
        
        // On the first visit _addOnChannel is null, so a tree is built unless the incoming channel
        // is also null; in that case no tree exists and Next stays disabled.
        if (_addOnChannel != _configurationParameter?.AddOnChannel)
        {
            // Cleared first because CreateAddOnsTreeFromPackageKeys builds a tree only when
            // TreeViewModel is null.
            TreeViewModel = null;
            _browseDataList = await _packageRepositoryProvider.GetBrowseDataAsync(_configurationParameter?.AddOnChannel, cancellationToken: cancellationToken);
            if (_browseDataList != null)
            {
                CreateAddOnsTreeFromBrowseList();
            }
            else
            {
                var packageRepository = _packageRepositoryProvider[_configurationParameter?.AddOnChannel];
                CreateAddOnsTreeFromPackageKeys(packageRepository);
            }
            // Still null when the repository enumerated no installable, visible packages.
            if (TreeViewModel != null)
            {
                TreeViewModel.IsServerIconVisible = _configurationParameter?.HideServerIcon != true;
                // Forwards the sort direction so both trees show the same order.
                TreeViewModel.SortingChanged += (_, direction) => SelectedAddOnsTreeViewModel!.SortCommand.Execute(direction);
                SelectedAddOnsTreeViewModel = new(_configurationParameter?.Architecture == 64, new() { UnselectAll = false }, _settingsProvider, false, true, false, StringComparer.Instance);
                foreach (var node in TreeViewModel.GetSelectedNodes())
                {
                    SelectedAddOnsTreeViewModel.Add(node);
                }
                SelectedAddOnsTreeViewModel.IsCheckboxVisible = false;
                SelectedAddOnsTreeViewModel.IsRemoveButtonVisible = true;
                // Removing an entry from the selected list unchecks it in the main tree, keeping
                // the two trees in step.
                SelectedAddOnsTreeViewModel.AddOnRemoved += (_, node) => TreeViewModel.UnselectAddOn(node);
                // Attached once per built tree, so a revisit with an unchanged channel adds no second
                // handler.
                TreeViewModel.AddOnCheckedUpdated += (_, args, status) =>
                {
                    // Only Checked and Unchecked change the selected list; any other status is
                    // ignored.
                    switch (status)
                    {
                        case AddOnTreeViewModel.AddOnTreeNodeStatus.Checked:
                            SelectedAddOnsTreeViewModel!.Add(args);
                            break;
                        case AddOnTreeViewModel.AddOnTreeNodeStatus.Unchecked:
                            SelectedAddOnsTreeViewModel!.Remove(args);
                            break;
                    }
                };
            }
        }

        // Stored only after building, so a cancelled or failed build leaves the old channel
        // recorded.
        _addOnChannel = _configurationParameter?.AddOnChannel;
        IsLoadingWheelVisible = false;
        _wizardHost.SetButtonText(Resources.Next);
        SetNextButtonVisibility();
    }

    /// <summary>
    /// Nothing is released when leaving the page; the tree and selection stay for the next visit.
    /// </summary>
    public Task Standby()
    {
        return Task.CompletedTask;
    }
    
    public async Task<bool> ValidateAsync()
    {
        _missingReferences.Clear();
        _addOnsWithoutReferences.Clear();
        // The wizard stays on the page when this returns false.
        var result = await VerifyReferences();
        return result;
    }
    
    /// <summary>
    /// Shared by page validation and the Verify button; both clear the collections, resolve through
    /// a WizardTask, then warn or save.
    /// </summary>
    private async Task<bool> VerifyReferences() {
        _missingReferences.Clear();
        _addOnsWithoutReferences.Clear();
        // The task cannot be cancelled, so the collections are always filled by a full pass once
        // it starts.
        var task = new WizardTask(Resources.ResolveReferences)
        {
            CanCancel = false
        };

        // Snapshot taken before resolution, since GetLicenseProviderEnablerVersions is lazy.
        // Example: checked versions 1.0, 1.2 and 2.0 give minor versions 1.0 and 1.2. With none
        // checked, the Where predicate never runs, so Max is never called on an empty list.
        var licenseProviderEnablerVersions = GetLicenseProviderEnablerVersions().ToList();
        var licenseProviderEnablerMinorVersions = licenseProviderEnablerVersions
            .Where(l => l.Version < licenseProviderEnablerVersions.Max(v => v.Version)).ToList();
        // Attached before sending, so the handler of the message can run it; the bool from
        // SendAndWait decides the branch below.
        task.Task = ResolveDependencies(task);
        var result = await Messenger.SendAndWait(task);
        if (result) {
            // Empty when there are no missing references, older enabler versions or unvalidated
            // add-ons; the selection is then saved without a dialog.
            var message = GetWarningText(licenseProviderEnablerMinorVersions);
            if (!string.IsNullOrEmpty(message)) {
                // Only a true dialog result continues: older enabler versions are unchecked and
                // missing references are checked. Any other answer returns false and leaves the
                // parameter unchanged.
                if (_dialogService.ShowModalMessage(message, MessageBoxImage.Warning) == true) {
                    UncheckLicenseProviderEnablerMinorVersions(licenseProviderEnablerMinorVersions);
                    TreeViewModel.SelectAddOns(_missingReferences.ToList());
                    
                } else {
                    return false;
                }
                
            }
            // Runs after the tree changes above, so the saved list includes the newly checked
            // references and drops the unchecked enabler versions.
            SetConfigurationParameterAddOns();
        }
        // A failed resolution keeps the wizard on this page, since the configuration parameter
        // was not updated.
        return result;
    }

    /// <summary>
    /// Always returns true; its findings are the contents of _missingReferences and
    /// _addOnsWithoutReferences.
    /// </summary>
    private async Task<bool> ResolveDependencies(WizardTask? task = null) {
        // Flattens top-level nodes and their direct children only; deeper levels are not included.
        var allAddOns = TreeViewModel.AddOns.SelectMany(addOn => new List<AddOnTreeNode>{addOn}.Concat(addOn.Children));
        // A parent without a version is skipped, but its checked children with versions are still
        // resolved.
        var selectedAddOns = allAddOns
            .Where(addOn => addOn.IsChecked is { } && addOn.IsChecked.Value && addOn.Version != null)
            .Select(a => new ArtifactId<PackageKey, SemanticVersion>(a.Key, a.Version))
            .ToList();
        for (var i = 0; i < selectedAddOns.Count; i++) {
            // Reported before each add-on, so with 4 add-ons the calls run 0/4 through 3/4.
            task?.OnProgress(i, selectedAddOns.Count);
            // Sequential, and the full selection is passed so dependencies that are already
            // selected are not reported.
            await AddMissingDependencies(selectedAddOns[i], selectedAddOns, allAddOns);
        }
        return true;
    }
    
    private async Task AddMissingDependencies(ArtifactId<PackageKey, SemanticVersion> selectedAddOn, List<ArtifactId<PackageKey, SemanticVersion>> selectedAddOns, IEnumerable<AddOnTreeNode> allAddOns) {
        // Repository of the channel the tree was built for.
        var packageRepository = _packageRepositoryProvider[_addOnChannel];
        IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>?> packages = new Dictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>?>();
        // Without browse data no resolution happens; each selected add-on is recorded as
        // unvalidated, so the warning lists all of them.
        if (_browseDataList != null)
        {
            await foreach (var dependency in _packageRepositoryProvider.ResolveDependencies(packageRepository, selectedAddOn, _localPackageHandler, packages, null, CancellationToken.None))
            {
                // Awaited before the next dependency is read, so the collections are changed by
                // one dependency at a time.
                await Task.Run(() =>
                {
                    // Compares keys only; a selected add-on with any version counts as covering
                    // the dependency.
                    if (!selectedAddOns.Any(a => a.Key.PackageKeyEquals(dependency.Package.Key)))
                    {
                        // Dependencies the tree can offer at the required version are checked
                        // after confirmation; others are only listed in the warning.
                        if (IsPackageReferenceInTreeAvailable(dependency, allAddOns))
                        {
                            _missingReferences.Add(dependency);
                        }
                        else
                        {
                            _addOnsWithoutReferences.Add((Models.PackageInfo)dependency);
                        }
                    }
                });
            }
        }
        else
        {
            _addOnsWithoutReferences.Add(Models.PackageInfo.FromId(selectedAddOn));
        }
        
    }
    
    private IEnumerable<AddOnTreeNode> GetLicenseProviderEnablerVersions()
    {
        // Looks only at child nodes, so a checked top-level node with this key is not counted.
        return TreeViewModel.AddOns.SelectMany(a => a.Children).Where(c => c.IsChecked is { } && c.IsChecked.Value &&
                                                                         c.Key.PackageKeyEquals(KeyLicenseProviderEnabler));
    }

    private void UncheckLicenseProviderEnablerMinorVersions(IEnumerable<AddOnTreeNode> licenseProviderEnablerVersions) 
    {
        foreach (var v in licenseProviderEnablerVersions) {
            v.IsChecked = false;
        }
    }
    

    /// <summary>
    /// Sets visibility for Resolve Referenced Addons Button
    /// </summary>
    private void UpdateResolveReferencesVisibility() {
        if (TreeViewModel is null) {
            return;
        }
        // Checks top-level nodes and their children, and enables or disables Next along with the
        // button; it runs on every check change.
        if (TreeViewModel.AddOns.Any(a => a.IsChecked.HasValue && a.IsChecked.Value) ||
            TreeViewModel.AddOns.SelectMany(a => a.Children).Any(c => c.IsChecked.HasValue && c.IsChecked.Value)) {
            IsResolveReferencedVisible = true;
            _wizardHost.EnableNext();
        } else {
            IsResolveReferencedVisible = false;
            _wizardHost.DisableNext();
        }
    }

    private void SetNextButtonVisibility()
    {
        if (TreeViewModel is {})
        {
            // Children is null-checked here, unlike in UpdateResolveReferencesVisibility.
            if (TreeViewModel.AddOns.Any(a => a.IsChecked.HasValue && a.IsChecked == true) ||
                TreeViewModel.AddOns.Where(a => a.Children != null).SelectMany(a => a.Children).Any(c => c.IsChecked.HasValue && c.IsChecked == true))
            {
                _wizardHost.EnableNext();
            }
            else
            {
                _wizardHost.DisableNext();
            }
        }
        else
        {
            _wizardHost.DisableNext();
        }
    }
    
    /// <summary>
    /// Must run after TreeViewModel and _configurationParameter are set.
    /// </summary>
    private void SetConfigurationParameterAddOns()
    {
        // Top-level nodes need a version; checked children are taken whatever their version.
        // Example: parent A 1.0 and its child A 2.0 both checked give two entries.
        var selectedAddOns = TreeViewModel.AddOns.Where(a => a.IsChecked is { } && a.IsChecked.Value && 
                                                    a.Version != null).Select(a => new Models.PackageInfo(a.Key, a.Version, a.Name, false));
        var selectedAddOnVersions = TreeViewModel.AddOns.SelectMany(a => a.Children).Where(c => c.IsChecked is { } && c.IsChecked.Value).
            Select(c => new Models.PackageInfo(c.Key, c.Version, c.Name, false));
        _configurationParameter.AddOns = selectedAddOns.Concat(selectedAddOnVersions).ToList();
    }
    
    private void CreateAddOnsTreeFromBrowseList()
    {
        // Installed add-ons missing from the server listing are added first, so the tree can show
        // and preselect them.
        if (_configurationParameter.AddOnsFromInstallation != null && _configurationParameter.AddOnsFromInstallation.Any())
        {
            AddMissingBrowseDataEntries();
        }
        TreeViewModel = new AddOnTreeViewModel(_configurationParameter.Architecture == 64,  new AddOnTreeSelectParameter(), _settingsProvider, true, true, true, StringComparer.Instance);
        if (_configurationParameter.AddOnsFromInstallation != null)
        {
            // Every version of every browse entry becomes a candidate, filtered by NoInstall and
            // HideInUI. Added installed entries pass through the same filter.
            TreeViewModel.CreateAddOnTreeFromInstallationConfig(_configurationParameter.AddOnsFromInstallation.Select(a => new Models.PackageInfo(a)).ToList(), (
                    from x in _browseDataList!.SelectMany(x => x.Collection)
                    where !_config!.NoInstall(x.Key.Id, x.Key.Id2) && !_config!.HideInUI(x.Key.Id, x.Key.Id2)
                    select new Models.PackageInfo(x)).ToList(), false);
        }
        else
        {
            TreeViewModel.CreateAddOnTreeFromBrowseList(_browseDataList!.Where(x => !_config!.NoInstall(x.Key.Id, x.Key.Id2) && !_config!.HideInUI(x.Key.Id, x.Key.Id2)).ToList());
        }
        // Preselects what is already installed; an empty list selects nothing.
        TreeViewModel.SelectAddOns(_configurationParameter.AddOnsFromInstallation?.ToList() ?? new List<AddOn>());
        // Attached once per built tree; it keeps the resolve button and Next in step with the
        // check state.
        TreeViewModel.AddOnCheckedUpdated += (_, _, _) => UpdateResolveReferencesVisibility();
    }

    /// <summary>
    /// Changes _browseDataList in place, and that list is kept while the channel stays the same.
    /// Example: installed X 1.2 with browse versions 1.0 and 1.1 appends 1.2. If X is absent, a new
    /// collection holding only 1.2 is added.
    /// </summary>
    private void AddMissingBrowseDataEntries()
    {
        foreach (var addOnFromInstallation in _configurationParameter.AddOnsFromInstallation)
        {
            var existingAddOn = _browseDataList!.FirstOrDefault(b => b.Key.PackageKeyEquals(addOnFromInstallation.Package.Key));
            if (existingAddOn == null)
            {
                _browseDataList!.Add(new ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>
                {
                    Key = addOnFromInstallation.Package.Key,
                    Collection = new List<PackageBrowseData>
                    {
                        new(addOnFromInstallation.Package.Key, addOnFromInstallation.Package.Version)
                        {
                            Name = new LocalizedStringTable(addOnFromInstallation.Name)
                        }
                    }
                });
            }
            else if (existingAddOn.Collection.FirstOrDefault(v => v.Version.Equals(addOnFromInstallation.Package.Version)) == null)
            {
                existingAddOn.Collection.Add(new PackageBrowseData(addOnFromInstallation.Package.Key, addOnFromInstallation.Package.Version)
                {
                    Name = new LocalizedStringTable(addOnFromInstallation.Name)
                });
            }
            
        }
    }
    
    private void CreateAddOnsTreeFromPackageKeys(IPackageRepository? packageRepository)
    {
        // ToEnumerable turns the async key stream into a blocking one, so Parallel.ForEach can
        // consume it.
        var keys = packageRepository!.EnumerateKeys().ToEnumerable();

        /* Variant with ConcurrentCollection for deep comparison during add */
        ConcurrentHashSet<ArtifactId<PackageKey, SemanticVersion>> packagesInfos = new(PackageExtensions.EqualityComparer);
        // Up to 20 keys have their versions enumerated at once; the concurrent set with the
        // package comparer lets those threads add without duplicates.
        Parallel.ForEach(keys, new() { MaxDegreeOfParallelism = 20}, (key, _) =>
        {
            var versions = packageRepository.EnumerateVersions(key).ToEnumerable().ToList();
            foreach (var v in versions.Where(x => !_config!.NoInstall(x.Key.Id, x.Key.Id2) && !_config!.HideInUI(x.Key.Id, x.Key.Id2)))
            {
                packagesInfos.Add(v);
            }
        });
        if (packagesInfos.Any())
        {
            // Builds only when no tree exists; Execute clears it before calling.
            if (TreeViewModel == null)
            {
                TreeViewModel = new AddOnTreeViewModel(_configurationParameter.Architecture == 64, new AddOnTreeSelectParameter(), _settingsProvider, true, true, true, StringComparer.Instance);
                if (_configurationParameter.AddOnsFromInstallation != null)
                {
                    TreeViewModel.CreateAddOnTreeFromInstallationConfig(_configurationParameter.AddOnsFromInstallation.Select(a => new Models.PackageInfo(a)).ToList(), packagesInfos.Select(Models.PackageInfo.FromId).ToList(), false);
                }
                else
                {
                    TreeViewModel.CreateAddOnTreeFromInstallationConfig(new(), packagesInfos.Select(Models.PackageInfo.FromId).ToList(), false);
                }
                // Subscribed before SelectAddOns here, the reverse of the browse-list path, so
                // preselection already updates button visibility.
                TreeViewModel.AddOnCheckedUpdated += (_, _, _) => UpdateResolveReferencesVisibility();
                TreeViewModel.SelectAddOns(_configurationParameter.AddOnsFromInstallation?.ToList() ?? new List<AddOn>());
            }
        }
        else
        {
            // Marks the page as having no packages; TreeViewModel stays null.
            IsBrowseDataNotAvailable = true;
        }
    }

    /// <summary>
    /// Sections appear in a fixed order: missing references, older enabler versions, then
    /// unvalidated add-ons. Each section is present only when its collection is non-empty.
    /// </summary>
    private string GetWarningText(List<AddOnTreeNode> licenseProviderEnablerMinorVersions) {
        var sb = new StringBuilder();
        if (_missingReferences.Any()) {
            sb.AppendLine(Resources.MissingReferences);
            sb.AppendLine(Resources.MarkedAddOns);
            foreach (var r in _missingReferences) {
                sb.AppendLine($"- {r.Name}  {r.Package.Version}");
            }
        }

        if (licenseProviderEnablerMinorVersions.Any()) {
            sb.AppendLine(Resources.WarningLicenseProviderEnablerVersions);
            sb.AppendLine(Resources.AddOnOnlyNewVersionSelected);
        }
        if (_addOnsWithoutReferences.Any())
        {
            sb.AppendLine(Resources.WarningNoReferenceValidation);
            _addOnsWithoutReferences.ForEach(a =>
            {
                sb.AppendLine($"- {a.Name} {a.Version}");
            });
        }

        return sb.ToString();
    }

    /// <summary>
    /// Takes the first node with the dependency's key, which may be a parent or a child in the
    /// flattened list. The dependency is available when that node or one of its children has the
    /// required version.
    /// </summary>
    private bool IsPackageReferenceInTreeAvailable(AddOn reference, IEnumerable<AddOnTreeNode> addOns) {
        var treeRef = addOns.FirstOrDefault(a => a.Key.PackageKeyEquals(reference.Package.Key));
        if (treeRef is null) {
            return false;
        }

        var correctParent = treeRef.Version != null && treeRef.Version.PackageVersionEquals(reference.Package.Version);
        var existsCorrectVersion = treeRef.Children.Any(a => a.Version != null && a.Version.PackageVersionEquals(reference.Package.Version));
        return correctParent || existsCorrectVersion;
    }
}
