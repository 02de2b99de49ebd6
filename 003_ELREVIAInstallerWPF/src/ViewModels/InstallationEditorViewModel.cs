/*
 * Lets the user pick which add-ons of an installation to install, keeps the picks consistent with
 * their dependencies, and lists any selected add-on whose dependencies are left out. ActivateAsync
 * fills AddOns from the installation parameters and then runs GetDependencies on a background
 * thread. GetDependencies builds the shared _dependencies list in parallel and sets the starting
 * selection. After that, each selection change runs CheckDependencies on the UI thread, which
 * rebuilds DependencyErrors. NextError and PreviousError step through those errors, and OkCommand
 * hands the chosen add-ons back and closes the dialog.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.InstallationEditor;
using Deployment.Repository;

namespace ELREVIA.Installer.WPF.ViewModels;

public class InstallationEditorViewModel : ViewModelBase, IActivatable, IInstallationEditorViewModel
{
    private readonly IPackageDBContext _packageDbContext;
    private readonly INavigator _navigator;
    private readonly IDispatcher _dispatcher;
    private readonly ISettingsProvider _settingsProvider;
    private Installation _installation;
    /// <summary>
    /// One record per add-on that depends on other listed add-ons, built by GetDependencies and
    /// read by CheckDependencies. The list is also the lock object for every access made from
    /// worker threads.
    /// </summary>
    private readonly List<PackageDependency> _dependencies = new();
    /// <summary>
    /// Set by CheckDependencies just before it assigns AllChecked, so a value derived from the
    /// entries is stored without being pushed back onto every entry.
    /// </summary>
    private bool _swallowAllCheckedChange;
    private InstallationEditorEntry _scrollToItemInDataGrid;
    private int _currentErrorIndex;
    private AddOn _selectedDependencyItem;
    private string _currentlyLoadingAddOn;
    private int _loadedAddOns;
    private int _addOnsToLoad;
    /// <summary>
    /// Starts as true so the view shows the loading state before ActivateAsync has run.
    /// </summary>
    private bool _isLoadingDependencies = true;
    public List<AddOn> SelectedAddOns;
    private bool _allChecked;
    private PackageDependency _currentError;
    private InstallationEditorParameters _args;
    public bool HasDependencyErrors => DependencyErrors.Any();
    public bool OkButtonEnabled => !HasDependencyErrors;
    public IAsyncCommand NextError { get; set; }
    public IAsyncCommand PreviousError { get; set; }

    public IAsyncCommand OkCommand { get; set; }

    public ObservableCollection<InstallationEditorEntry> AddOns { get; private set; } = new();

    public bool AllChecked
    {
        get => _allChecked;
        set
        {
            // Even with no change the setter raises PropertyChanged and resets the swallow flag,
            // so one suppressed assignment cannot leak into the next.
            if (_allChecked == value)
            {
                OnPropertyChanged();
                _swallowAllCheckedChange = false;
                return;
            }

            _allChecked = value;

            // Without this guard, unselecting one entry would make CheckDependencies compute false
            // here and then unselect every entry.
            if (!_swallowAllCheckedChange)
            {
                foreach (var item in AddOns)
                {
                    item.Selected = value;
                    _dispatcher.Invoke(() => item.Selected = value);
                }
            }

            _swallowAllCheckedChange = false;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<PackageDependency> DependencyErrors { get; } = new();

    public PackageDependency CurrentError
    {
        get => _currentError;
        set
        {
            if (Equals(value, _currentError))
            {
                return;
            }

            _currentError = value;
            OnPropertyChanged();
        }
    }

    public InstallationEditorEntry ScrollToItemInDataGrid
    {
        get => _scrollToItemInDataGrid;
        set
        {
            if (Equals(value, _scrollToItemInDataGrid))
            {
                return;
            }

            _scrollToItemInDataGrid = value;
            OnPropertyChanged();
        }
    }

    public int CurrentErrorIndex
    {
        get => _currentErrorIndex;
        set
        {
            if (value == _currentErrorIndex)
            {
                return;
            }

            _currentErrorIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DependencyErrorCountText));
        }
    }

    /// <summary>
    /// The setter has no equality check and always raises ScrollToItemInDataGrid. This lets the
    /// view scroll to the same row again, which the guarded ScrollToItemInDataGrid setter alone
    /// would not announce.
    /// </summary>
    public AddOn SelectedDependencyItem
    {
        get => _selectedDependencyItem;
        set
        {
            _selectedDependencyItem = value;
            // A null value clears the scroll target.
            ScrollToItemInDataGrid = value == null
                ? null
                : AddOns.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(value.Package));
            OnPropertyChanged();
            OnPropertyChanged(nameof(ScrollToItemInDataGrid));
        }
    }

    public string CurrentlyLoadingAddOn
    {
        get => _currentlyLoadingAddOn;
        set
        {
            if (value == _currentlyLoadingAddOn)
            {
                return;
            }

            _currentlyLoadingAddOn = value;
            OnPropertyChanged();
        }
    }

    public int LoadedAddOns
    {
        get => _loadedAddOns;
        set
        {
            if (value == _loadedAddOns)
            {
                return;
            }

            _loadedAddOns = value;
            OnPropertyChanged();
        }
    }

    public int AddOnsToLoad
    {
        get => _addOnsToLoad;
        set
        {
            if (value == _addOnsToLoad)
            {
                return;
            }

            _addOnsToLoad = value;
            OnPropertyChanged();
        }
    }

    public bool IsLoadingDependencies
    {
        get => _isLoadingDependencies;
        set
        {
            if (value == _isLoadingDependencies)
            {
                return;
            }

            _isLoadingDependencies = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Shows the index one-based: index 0 of 3 errors gives "(1/3)", and an empty list with index
    /// -1 gives "(0/0)".
    /// </summary>
    public string DependencyErrorCountText => $"({CurrentErrorIndex + 1}/{DependencyErrors.Count})";

    public InstallationEditorViewModel(IPackageDBContext packageDbContext, INavigator navigator,
        IDispatcher dispatcher, ISettingsProvider settingsProvider)
    {
        _packageDbContext = packageDbContext;
        _navigator = navigator;
        _dispatcher = dispatcher;
        _settingsProvider = settingsProvider;
        // Moves to the next error and wraps at the end. With 3 errors and the current one at index
        // 2, index + 1 = 3 is not below Count, so it goes back to 0. A current error not in the
        // list (index -1) also lands on 0.
        NextError = new AsyncCommand(() =>
        {
            var index = DependencyErrors.IndexOf(CurrentError);

            if (index == -1)
            {
                CurrentError = DependencyErrors.FirstOrDefault();
            }

            if (index + 1 >= DependencyErrors.Count)
            {
                CurrentError = DependencyErrors.FirstOrDefault();
                CurrentErrorIndex = 0;
            }
            else
            {
                CurrentError = DependencyErrors.ElementAt(index + 1);
                CurrentErrorIndex = index + 1;
            }

            SetCurrentError();

            return Task.CompletedTask;
        });
        // Moves to the previous error and wraps from the first to the last. With 3 errors at index
        // 0 it goes to 2. With no errors the index becomes -1, which SetCurrentError leaves as it
        // is.
        PreviousError = new AsyncCommand(() =>
        {
            var index = DependencyErrors.IndexOf(CurrentError);

            if (index <= 0)
            {
                CurrentErrorIndex = DependencyErrors.Count - 1;
                CurrentError = DependencyErrors.LastOrDefault();
            }
            else
            {
                CurrentError = DependencyErrors.ElementAt(index - 1);
                CurrentErrorIndex = index - 1;
            }

            SetCurrentError();

            return Task.CompletedTask;
        });
        // Appends the selected entries' add-ons to the list passed in through the parameters,
        // keeping whatever it already held. It then exposes that same list through SelectedAddOns
        // before closing the dialog with a true result. Without activation parameters nothing is
        // added and SelectedAddOns becomes null.
        OkCommand = new AsyncCommand(() =>
        {
            _args?.SelectedAddOns.AddRange(AddOns
                .Where(r => r.Selected)
                .Select(b => b.AddOn)
                .ToList());
            SelectedAddOns = _args?.SelectedAddOns;
            _navigator.CloseDialog("installation-editor", true);

            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Any parameter other than InstallationEditorParameters leaves the editor empty. Entries are
    /// sorted by name and start unselected, and entries the settings mark as not to be installed
    /// are left out.
    /// </summary>
    public async Task ActivateAsync(object parameter)
    {
        if (parameter is not InstallationEditorParameters args)
        {
            return;
        }

        _args = args;
        _installation = args.Installation;
        var config = _settingsProvider.GetConfig();

        foreach (var item in _installation.AddOns
                     .OrderBy(addon => addon.Name)
                     .Select(addon => new InstallationEditorEntry(addon, false))
                     .Where(_ => !config.NoInstall(_.AddOn.Package.Key.Id, _.AddOn.Package.Key.Id2)))
        {
            item.SelectedChanged += ItemSelectionChanged;
            // AddOns is bound to the view, so it is changed through the dispatcher.
            _dispatcher.Invoke(() => AddOns.Add(item));
        }

        // The await ends only after dependency loading and the starting selection are complete.
        await Task.Run(GetDependencies);
    }

    /// <summary>
    /// Detaches the selection handlers so that changes made while inactive do not run dependency
    /// checks. The entries stay in AddOns.
    /// </summary>
    public void Standby()
    {
        foreach (var item in AddOns)
        {
            item.SelectedChanged -= ItemSelectionChanged;
        }
    }

    private void ItemSelectionChanged(object sender, bool val)
    {
        if (sender is InstallationEditorEntry entry)
        {
            // Each change starts an unawaited background task that runs the check on the UI
            // thread, one at a time, under the lock that guards the dependency lists.
            Task.Run(() => _dispatcher.Invoke(() =>
            {
                lock (_dependencies)
                {
                    CheckDependencies(entry);
                }
            }));
        }
    }

    /// <summary>
    /// Keeps CurrentErrorIndex within [0, Count - 1] and makes CurrentError and the scroll target
    /// follow it. For example, if the list shrinks from 3 errors to 1 while the index is 2, the
    /// index drops to 0. An index of -1 moves up to 0 once errors exist.
    /// </summary>
    private void SetCurrentError()
    {
        if (CurrentError == null || !DependencyErrors.Contains(CurrentError))
        {
            CurrentError = DependencyErrors.FirstOrDefault();
        }

        if (CurrentErrorIndex > DependencyErrors.Count - 1)
        {
            CurrentErrorIndex = DependencyErrors.Count - 1;
        }
        else if (CurrentErrorIndex == -1 && DependencyErrors.Count > 0)
        {
            CurrentErrorIndex++;
        }

        if (DependencyErrors.Count == 0)
        {
            OnPropertyChanged(nameof(DependencyErrorCountText));
            return;
        }

        // The error is taken by index here, which replaces the one chosen by the first check
        // above.
        CurrentError = DependencyErrors[CurrentErrorIndex];
        ScrollToItemInDataGrid =
            AddOns.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(CurrentError?.AddOn.Package));
        OnPropertyChanged(nameof(DependencyErrorCountText));
    }

    /// <summary>
    /// Returns the dependencies of a selected add-on whose entries are listed but unselected. The
    /// result is empty when the add-on has no entry or is not selected, and dependencies with no
    /// entry are skipped.
    /// </summary>
    private List<AddOn> GetUnresolvedPackages(PackageDependency packageDependency)
    {
        var result = new List<AddOn>();
        var addOn = AddOns.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(packageDependency.AddOn.Package));

        if (addOn == null || !addOn.Selected)
        {
            return result;
        }

        foreach (var dep in packageDependency.DependsOn)
        {
            var addOnByDependency = AddOns
                .FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(dep.Package));

            if (addOnByDependency != null && !addOnByDependency.Selected)
            {
                result.Add(dep);
            }
        }

        return result;
    }

    /// <summary>
    /// Adds an error for an add-on flagged by SetAddOnsMissingDependencies, listing only those
    /// dependencies that are currently marked as unresolved. If the add-on is not flagged, any
    /// error already listed for it is removed instead.
    /// </summary>
    private void FillDependencyErrors(PackageDependency packageDependency)
    {
        var addon = AddOns.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(packageDependency.AddOn.Package));

        if (addon == null)
        {
            return;
        }

        if (addon.UnresolvedDependencies)
        {
            var dep = new PackageDependency
            {
                AddOn = packageDependency.AddOn,
                DependsOn = packageDependency.DependsOn.Where(r =>
                    {
                        var unresolvedDependency = AddOns.FirstOrDefault(k => k.AddOn.Package.PackageIdEquals(r.Package));
                        return unresolvedDependency?.IsUnresolvedDependency ?? false;
                    })
                    .ToList()
            };
            DependencyErrors.Add(dep);
            return;
        }

        var existingError =
            DependencyErrors.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(addon.AddOn.Package));
        DependencyErrors.Remove(existingError);
    }

    /// <summary>
    /// Sets the add-on's UnresolvedDependencies flag and updates the IsUnresolvedDependency mark on
    /// each of its dependency entries.
    /// </summary>
    private void SetAddOnsMissingDependencies(PackageDependency packageDependency)
    {
        var addOn = AddOns.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(packageDependency.AddOn.Package));

        if (addOn == null)
        {
            return;
        }

        var unresolvedPackages = GetUnresolvedPackages(packageDependency);
        addOn.UnresolvedDependencies = unresolvedPackages.Count > 0;

        foreach (var dependant in packageDependency.DependsOn)
        {
            var addonDependant =
                AddOns.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(dependant.Package));

            if (addonDependant == null)
            {
                continue;
            }

            var hasDependency = DependencyErrors.FirstOrDefault(r =>
                r.DependsOn.FirstOrDefault(k => k.Package.PackageIdEquals(dependant.Package)) != null) != null;
            // A dependency already named by an error added earlier in the same rebuild keeps its
            // mark, so a later package in the loop cannot clear it.
            if (!hasDependency)
            {
                addonDependant.IsUnresolvedDependency = !addonDependant.Selected &&
                                                        unresolvedPackages.Contains(dependant);
            }
        }
    }

    /// <summary>
    /// Loads references from the package database only for add-ons that do not have them yet.
    /// </summary>
    private void AddReferencesToAddOns(Installation installation)
    {
        if (installation.AddOns == null || installation.AddOns.Count == 0)
        {
            return;
        }

        foreach (var addOn in installation.AddOns)
        {
            if (addOn.References == null)
            {
                addOn.References = _packageDbContext.GetReferencedAddOns(installation, addOn.LocalKey);
            }
        }
    }


    /// <summary>
    /// When an entry becomes selected, the highest-version entry for each of its dependencies' keys
    /// is selected as well. Everything after that runs for both selection and deselection.
    /// </summary>
    private void CheckDependencies(InstallationEditorEntry sender)
    {
        if (sender.Selected)
        {
            var dependencies =
                _dependencies.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(sender.AddOn.Package));
            dependencies?.DependsOn.ForEach(r =>
            {
                var mostRecent = AddOns.Where(k => k.AddOn.Package.Key.PackageKeyEquals(r.Package.Key))
                    .MaxBy(j => j.AddOn.Package.Version);

                if (mostRecent is { Selected: false })
                {
                    mostRecent.Selected = true;
                }
            });
        }

        _swallowAllCheckedChange = true;
        AllChecked = AddOns.All(r => r.Selected);
        // The errors are rebuilt from scratch on every change. For each record,
        // SetAddOnsMissingDependencies must run before FillDependencyErrors, because
        // FillDependencyErrors reads the flags it sets.
        DependencyErrors.Clear();

        foreach (var packageDependency in _dependencies)
        {
            SetAddOnsMissingDependencies(packageDependency);
            FillDependencyErrors(packageDependency);
        }

        // HasDependencyErrors and OkButtonEnabled are computed properties, so their changes are
        // announced here by hand.
        OnPropertyChanged(nameof(DependencyErrors));
        OnPropertyChanged(nameof(HasDependencyErrors));
        OnPropertyChanged(nameof(OkButtonEnabled));

        SetCurrentError();
    }

    /// <summary>
    /// Runs on a worker thread from ActivateAsync. Each entry is processed in parallel, and every
    /// touch of _dependencies happens under its lock.
    /// </summary>
    private void GetDependencies()
    {
        AddOnsToLoad = AddOns.Count;
        IsLoadingDependencies = true;
        AddReferencesToAddOns(_installation);

        Parallel.ForEach(AddOns, item =>
        {
            // Suppose a reference allows A 1.0–2.0 and the list holds A 1.5 and A 2.5. The match
            // is A 1.5, but the highest version of A is 2.5, so the reference is dropped.
            CurrentlyLoadingAddOn = item.AddOn.Name;
            // Maps each reference to the first entry whose version falls in [MinimumVersion,
            // MaximumVersion], then keeps it only if it is the highest version of its key. A
            // reference with no match yields null, which the filter drops.
            var dependencies = item.AddOn.References
                .Select(r =>
                    AddOns
                        .FirstOrDefault(b =>
                            b.AddOn.Package.Key.PackageKeyEquals(r.Key) &&
                            b.AddOn.Package.Version >= r.MinimumVersion &&
                            b.AddOn.Package.Version <= r.MaximumVersion)?.AddOn)
                .Where(k => k != null && k == AddOns
                    .Where(j => j.AddOn.Package.Key.PackageKeyEquals(k.Package.Key))
                    .MaxBy(m => m.AddOn.Package.Version)
                    .AddOn)
                .ToList();

            foreach (var dependency in dependencies)
            {
                PackageDependency package;

                // Looks up this add-on's record by reference first. A new record already contains
                // the current dependency, and the Contains check below keeps it from being added
                // twice.
                lock (_dependencies)
                {
                    package = _dependencies.FirstOrDefault(r => r.AddOn == item.AddOn);
                }

                if (package == null)
                {
                    package = new PackageDependency
                    {
                        AddOn = item.AddOn,
                        DependsOn = new List<AddOn>
                        {
                            dependency
                        }
                    };
                }

                // Looking the record up again by package id under the lock stops two workers from
                // both adding a record for the same package.
                lock (_dependencies)
                {
                    if (_dependencies.FirstOrDefault(r => r.AddOn.Package.PackageIdEquals(item.AddOn.Package)) == null)
                    {
                        _dependencies.Add(package);
                    }

                    if (!package.DependsOn.Contains(dependency))
                    {
                        package.DependsOn.Add(dependency);
                    }
                }
            }

            // Sets the starting selection. An add-on that is the only version of its key is
            // selected. Otherwise it is selected only if some other version is older: with
            // versions 1, 2 and 3, versions 2 and 3 start selected and 1 does not. The selection
            // handlers attached in ActivateAsync are still subscribed at this point.
            var otherVersions = AddOns
                .Where(r => r.AddOn.Package.Key.PackageKeyEquals(item.AddOn.Package.Key) &&
                            r.AddOn.Package.Version != item.AddOn.Package.Version);

            if (!otherVersions.Any())
            {
                item.Selected = true;
            }
            else
            {
                var olderVersion = otherVersions.FirstOrDefault(r => item.AddOn.Package.Version > r.AddOn.Package.Version);
                item.Selected = olderVersion != null;
            }

            LoadedAddOns++;
        });

        // AllChecked is assigned without the swallow flag, so the resulting value is also written
        // to every entry.
        IsLoadingDependencies = false;
        AllChecked = AddOns.All(r => r.Selected);
        OnPropertyChanged(nameof(HasDependencyErrors));
        OnPropertyChanged(nameof(OkButtonEnabled));
    }
}
