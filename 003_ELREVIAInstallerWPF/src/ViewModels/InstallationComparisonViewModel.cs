/*
 * Compares the add-ons of two installations side by side. Each side is either a locally found
 * installation or an installation-config file, and selecting one kind clears the other. Every
 * change to a side's selection calls TryStartComparison, which turns both sides into add-on lists,
 * drops add-ons hidden by the config, and feeds them to a list comparer whose two results become
 * the bound trees. The trees are cleared while either side is missing, and ShowCompareTree is true
 * only when both exist.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces.AddOnTree;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels.AddOnTree;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public class InstallationComparisonViewModel : ViewModelBase, IActivatable
    {
        private Installation _baseInstallation;
        private Installation _compareInstallation;
        private string _baseInstallationConfiguration;
        private string _compareInstallationConfiguration;
        private readonly Config _config;
        private readonly IDialogService _dialogService;
        private readonly IInstallationImportExport _installationImportExport;
        private readonly ISettingsProvider _settingsProvider;
        private ITreeViewData _treeViewData;
        private ITreeViewData _treeViewData2;

        /// <summary>
        /// Each picker omits the installation chosen on the other side, matched by
        /// AdditionalRootDirectory, so an installation cannot be compared with itself; the other
        /// side's setter raises the change for this list.
        /// </summary>
        public IEnumerable<Installation> BaseInstallations => AllInstallations.Where(r => r.Info.AdditionalRootDirectory != CompareInstallation?.Info.AdditionalRootDirectory);
        public IEnumerable<Installation> CompareInstallations => AllInstallations.Where(r => r.Info.AdditionalRootDirectory != BaseInstallation?.Info.AdditionalRootDirectory);

        public Installation BaseInstallation
        {
            get => _baseInstallation;
            set
            {
                SetProperty(ref _baseInstallation, value);
                OnPropertyChanged(nameof(CompareInstallations));
                // Choosing an installation clears this side's config path, whose setter already
                // runs a comparison, so the comparison runs twice here; setting null keeps the
                // path.
                if (value != null)
                {
                    BaseInstallationConfiguration = null;
                }
                TryStartComparison();
            }
        }

        public Installation CompareInstallation
        {
            get => _compareInstallation;
            set
            {
                SetProperty(ref _compareInstallation, value);
                OnPropertyChanged(nameof(BaseInstallations));
                if (value != null)
                {
                    CompareInstallationConfiguration = null;
                }
                TryStartComparison();
            }
        }

        public List<Installation> AllInstallations { get; set; }
        public ICommand BrowseInstallationConfigurationCommand { get; }
        public string BaseInstallationConfiguration
        {
            get => _baseInstallationConfiguration;
            set
            {
                SetProperty(ref _baseInstallationConfiguration, value);
                // A non-empty path clears the installation, whose setter then runs the comparison;
                // an empty or null path runs it directly, so each path change compares once.
                if (!string.IsNullOrEmpty(value))
                {
                    BaseInstallation = null;
                }
                else
                {
                    TryStartComparison();
                }
            }
        }

        public string CompareInstallationConfiguration
        {
            get => _compareInstallationConfiguration;
            set
            {
                SetProperty(ref _compareInstallationConfiguration, value);
                if (!string.IsNullOrEmpty(value))
                {
                    CompareInstallation = null;
                }
                else
                {
                    TryStartComparison();
                }
            }
        }

        public ICommand DeleteInstallationConfigurationCommand { get; }

        public ITreeViewData TreeViewData
        {
            get => _treeViewData;
            set
            {
                SetProperty(ref _treeViewData, value);
                OnPropertyChanged(nameof(ShowCompareTree));
            }
        }

        public ITreeViewData TreeViewData2
        {
            get => _treeViewData2;
            set
            {
                SetProperty(ref _treeViewData2, value);
                OnPropertyChanged(nameof(ShowCompareTree));
            }
        }

        public bool ShowCompareTree => TreeViewData != null && TreeViewData2 != null;

        public InstallationComparisonViewModel(IInstallationTarget target, IDialogService dialogService, IInstallationImportExport importExport, ISettingsProvider settingsProvider)
        {
            _dialogService = dialogService;
            _installationImportExport = importExport;
            _settingsProvider = settingsProvider;
            // The config is read once here and used to filter hidden add-ons in every comparison.
            _config = _settingsProvider.GetConfig();

            // The local installation list is taken once at construction and is not refreshed on
            // activation.
            AllInstallations = target.GetLocalInstallations().ToList();
            BrowseInstallationConfigurationCommand = new RelayCommand<string>(BrowseInstallationConfiguration);
            DeleteInstallationConfigurationCommand = new RelayCommand<string>(DeleteInstallationConfiguration);
        }

        public Task ActivateAsync(object parameter)
        {
            if (parameter is Installation installation)
            {
                // The passed installation is matched to the list entry with the same
                // AdditionalRootDirectory so the picker receives an item from its own list; with
                // no match, or a parameter that is not an Installation, the base side is cleared.
                BaseInstallation = AllInstallations.Find(r => r.Info.AdditionalRootDirectory.Equals(installation.Info.AdditionalRootDirectory));
            }
            else
            {
                BaseInstallation = null;
            }
            return Task.CompletedTask;
        }

        [ExcludeFromCodeCoverage]
        public void Standby()
        {
            // Only the installation selections are reset; any chosen configuration paths stay set
            // and still feed the comparison.
            BaseInstallation = null;
            CompareInstallation = null;
        }

        private void TryStartComparison()
        {
            // A side's add-ons come from the selected installation; a config path is only read
            // when no installation is chosen.
            IEnumerable<AddOn> baseAddOns = BaseInstallation?.AddOns;
            if (BaseInstallation is null && !string.IsNullOrEmpty(BaseInstallationConfiguration))
            {
                // first try to import complete installation config, otherwise only add-on-config
                try
                {
                    // Imported packages become empty AddOn placeholders carrying key, version and
                    // a display name, so they compare like installed add-ons.
                    baseAddOns = _installationImportExport.ImportInstallationConfiguration(BaseInstallationConfiguration).Packages.Select(x => AddOn.CreateEmpty(x.Key, x.Version, x.Name ?? x.Key.DisplayId()));
                }
                catch
                {
                    // Add-on-only entries have no name of their own, so the key's DisplayId serves
                    // as the name; the full import uses the package name when present.
                    baseAddOns = _installationImportExport.ImportAddOnConfiguration(BaseInstallationConfiguration).Select(x => AddOn.CreateEmpty(x.Key, x.Version, x.Key.DisplayId()));
                }
            }

            IEnumerable<AddOn> compareAddOns = CompareInstallation?.AddOns;
            if (CompareInstallation is null && !string.IsNullOrEmpty(CompareInstallationConfiguration))
            {
                // first try to import complete installation config, otherwise only add-on-config
                try
                {
                    compareAddOns = _installationImportExport.ImportInstallationConfiguration(CompareInstallationConfiguration).Packages.Select(x => AddOn.CreateEmpty(x.Key, x.Version, x.Name ?? x.Key.DisplayId()));
                }
                catch
                {
                    compareAddOns = _installationImportExport.ImportAddOnConfiguration(CompareInstallationConfiguration).Select(x => AddOn.CreateEmpty(x.Key, x.Version, x.Key.DisplayId()));
                }
            }

            // Only a null sequence counts as missing; an empty add-on list still produces trees.
            if (baseAddOns is null || compareAddOns is null)
            {
                TreeViewData = null;
                TreeViewData2 = null;
                return;
            }

            // HideInUI is checked by package id, and ToList materializes the projections so the
            // comparer gets fixed lists.
            var baseInstallationConfigFiltered = baseAddOns.Where(x => _config.HideInUI(x.Package.Key.Id) == false).ToList();
            var compareInstallationConfigFiltered = compareAddOns.Where(x => _config.HideInUI(x.Package.Key.Id) == false).ToList();
            
            // The comparer returns one tree per side; List1 belongs to the base side and List2 to
            // the compare side.
            var ret = new AddOnTree.SimpleAddOnTree.AddOnListComparer().Compare(baseInstallationConfigFiltered, compareInstallationConfigFiltered);
            TreeViewData = ret.List1;
            TreeViewData2 = ret.List2;
        }

        private void BrowseInstallationConfiguration(string propertyName)
        {
            // The command parameter names the property to fill; if the dialog is cancelled nothing
            // changes, and an unknown name is ignored.
            if (_dialogService.SelectFile(out FileInfo file, ".installation-config|*.installation-config"))
            {
                switch (propertyName)
                {
                    case nameof(BaseInstallationConfiguration):
                        BaseInstallationConfiguration = file.FullName;
                        break;
                    case nameof(CompareInstallationConfiguration):
                        CompareInstallationConfiguration = file.FullName;
                        break;
                }
            }
        }

        private void DeleteInstallationConfiguration(string propertyName)
        {
            // Setting the path to null re-runs the comparison, which clears both trees because
            // that side then has no source.
            switch (propertyName)
            {
                case nameof(BaseInstallationConfiguration):
                    BaseInstallationConfiguration = null;
                    break;
                case nameof(CompareInstallationConfiguration):
                    CompareInstallationConfiguration = null;
                    break;
            }
        }
    }
}
