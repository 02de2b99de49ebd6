/*
 * Drives a wizard page for creating a new product installation. The user picks a setup channel, an
 * add-on channel, a platform, a setup, a version and, optionally, an add-on source. Selection
 * changes in the six collections raise handlers that cascade downward: a new channel or platform
 * reloads setups, a new setup reloads versions, and a new version decides whether an existing
 * modular installation is shared. Subclasses supply the setup and version sources, the completion
 * callbacks and the create action. Validation keeps messages per property, raises ErrorsChanged
 * for binding and toggles the host's Next button. Execute runs first and stores the
 * NewInstallationParameter that several handlers copy their choices into.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using PackageInfo = ELREVIA.Installer.Models.PackageInfo;

namespace ELREVIA.Installer.WPF.ViewModels;

public abstract class NewProductInstallationViewModelBase : ViewModelBase, INewProductInstallationViewModelBase, IWizardPage
{
    /// <summary>
    /// Validation messages keyed by property name; HasErrors and GetErrors read it, and AddError
    /// and ClearErrors change it.
    /// </summary>
    private readonly Dictionary<string, List<string>> _errors = new();
    private readonly IDispatcher           _currentDispatcherWrapper;
    protected readonly IDialogService  _dialogService;
    protected readonly ISetupRepositoryProvider          _setupRepositoryProvider;
    protected readonly IPackageRepositoryProvider        _packageRepositoryProvider;
    protected readonly IEnumerable<IInstallationProvider> _installationProviders;
    protected readonly IInstallationTarget _installationTarget;
    protected readonly ISettingsProvider   _settingsProvider;
    protected readonly IInstallationImportExport _importExport;
    protected ISetupRepository   _setupRepository;
    protected IPackageRepository _packageRepository;
    protected IProductKey        _preselectedKey;
    protected IProductId         _preselectedVersion;
    protected readonly Version Generation19Version = new("3.5.19.0");
    protected readonly Version Patch6Version       = new("6.0.0.0");
    protected          IWizardHost             WizardHost;
    protected          NewInstallationParameter NewInstallationParameter;
    /// <summary>
    /// Set only when a modular setup is selected and an existing local installation has the
    /// selected product id; the new installation is then created beside it.
    /// </summary>
    private            Installation            _sharedInstallation;
    private            string                  _addOnConfigurationFile;
    private            bool                    _isInstallationNameVisible;
    private            bool                    _separateRepositories;
    private            string                  _warningText;
    private            string                  _separateRepositoriesToolTip = Resources.ToolTipSeparateRepositories;

    /// <summary>
    /// Collections are built before their SelectedItemChanged handlers are attached, so filling the
    /// initial platform and channel lists raises no cascade.
    /// </summary>
    protected NewProductInstallationViewModelBase(IDialogService dialogService, IDispatcher currentDispatcher, ISetupRepositoryProvider setupRepositoryProvider, IPackageRepositoryProvider packageRepositoryProvider, IEnumerable<IInstallationProvider> installationProviders,  ISettingsProvider settingsProvider, IInstallationTarget installationTarget, IInstallationImportExport installationImportExport)
    {
        _dialogService             = dialogService;
        _currentDispatcherWrapper  = currentDispatcher;
        _setupRepositoryProvider   = setupRepositoryProvider;
        _packageRepositoryProvider = packageRepositoryProvider;
        _installationProviders     = installationProviders;
        _installationTarget        = installationTarget;
        _settingsProvider          = settingsProvider;
        _importExport              = installationImportExport;
        // Exceptions from CreateAsync are sent through the messenger, and the command is flagged
        // as needing elevation. Its can-execute state is refreshed through RefreshCommands.
        InstallCommand = new AsyncCommand(CreateAsync, CanCreate, ex => Messenger.Send(ex)) { RequiresElevation = true };

        SelectAddOnConfigurationCommand = new RelayCommand(() =>
        {
            // Nothing changes when the user cancels the file dialog.
            if(dialogService.SelectFile(out FileInfo file, Resources.FileFilter_Config))
            {
                SelectAddOnConfiguration(file.FullName);
            }
        });
        ClearAddOnConfigurationCommand     = new RelayCommand(ClearAddOnConfiguration);
        Platforms                          = new ViewModelCollection<Architecture>(_currentDispatcherWrapper, new[] {Architecture.Bit64, Architecture.Bit32});
        // The arguments are swapped so the ordering is the reverse of the comparer's; Versions
        // does the same.
        Setups                             = new ViewModelCollection<Selectable<IProductKey>>(_currentDispatcherWrapper) {Comparison = (a, b) => ProductKeyComparer.Instance.Compare(b.Inner, a.Inner)};
        Versions                           = new ViewModelCollection<Selectable<IProductId>>(_currentDispatcherWrapper) {Comparison  = (a, b) => ProductIdComparer.Instance.Compare(b.Inner, a.Inner)};
        Installations                      = new ViewModelCollection<Installation>(_currentDispatcherWrapper);
        // Channels with null or empty names are skipped, and each remaining name is resolved
        // through the provider's indexer.
        SetupChannels = new ViewModelCollection<ISetupRepository>(_currentDispatcherWrapper,
                                                                  _setupRepositoryProvider.GetChannels
                                                                       ()       
                                                                       .Where(x => !string.IsNullOrEmpty(x))
                                                                       .Select(channel => _setupRepositoryProvider[channel]));

        PackageChannels = new ViewModelCollection<IPackageRepository>(_currentDispatcherWrapper,
                                                                      _packageRepositoryProvider.GetChannels
                                                                           ()       
                                                                           .Where(x => !string.IsNullOrEmpty(x))
                                                                           .Select(channel => _packageRepositoryProvider[channel]));

        // Each handler checks msg.Sender, so a message is acted on only when it comes from the
        // collection the handler belongs to.
        SetupChannels.SelectedItemChanged   += SetupChannelChanged;
        PackageChannels.SelectedItemChanged += PackageChannelChanged;
        Platforms.SelectedItemChanged       += SelectedArchitectureChanged;
        Setups.SelectedItemChanged          += SelectedSetupChanged;
        Versions.SelectedItemChanged        += SelectedVersionChanged;
        Installations.SelectedItemChanged   += SelectedInstallationChanged;
    }

    protected abstract Task CreateAsync();
    public abstract    string Name { get; set; }
    
    protected abstract bool      CanCreate();

    public bool HasErrors => _errors.Count != 0;
    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

    /// <summary>
    /// Sets the add-on file only when the path passes IOUtils.IsValidFilePath. An add-on file and a
    /// selected installation are kept exclusive: choosing one clears the other, here and in
    /// SelectedInstallationChanged.
    /// </summary>
    private void SelectAddOnConfiguration(string fileName)
    {
        if(IOUtils.IsValidFilePath(fileName, true))
        {
            AddOnConfigurationFile = fileName;
            if (Installations != null)
            {
                Installations.SelectedItem = null;
            }
        }

        // The add-on channel check depends on whether any add-on source is chosen, so it is re-run
        // after the source changes, even for an invalid path.
        Validate(nameof(PackageChannels));
    }

    /// <summary>
    /// Removes both add-on sources, so GetPackagesToInstall will return an empty sequence.
    /// </summary>
    private void ClearAddOnConfiguration()
    {
        if(AddOnConfigurationFile != null)
        {
            AddOnConfigurationFile = null;
        }

        if(Installations?.SelectedItem != null)
        {
            Installations.SelectedItem = null;
        }

        Validate(nameof(PackageChannels));
    }

    /// <summary>
    /// A platform change writes the new architecture into the wizard parameter and reloads the
    /// setups for it.
    /// </summary>
    private void SelectedArchitectureChanged(PropertyChangedMessage<Architecture> msg)
    {
        WarningText = null;
        if(msg.Sender == Platforms)
        {
            if (NewInstallationParameter != null)
            {
                NewInstallationParameter.Architecture = msg.NewValue;
            }
            RefreshSetups();
        }
    }

    /// <summary>
    /// Clears the dependent state from the bottom up: shared installation, versions, then setups.
    /// When the selected platform is the enum's zero value, no setups are requested, and only
    /// commands and CanImportAddOns are refreshed.
    /// </summary>
    protected void         RefreshSetups()
    {
        SharedInstallation = null;
        Versions.Clear();
        Setups.Clear();
        if(Platforms.SelectedItem == 0)
        {
            RefreshCommands();
            OnPropertyChanged(nameof(CanImportAddOns));
            return;
        }
        
        IObservable<Selectable<IProductKey>> availableSetups = AvailableSetups();

        // The callback runs once the observable has filled Setups; only then can subclasses
        // preselect a setup and CanImportAddOns see it.
        Setups.Initialize(availableSetups, ()=>
        {
            SetupsInitialized();
            OnPropertyChanged(nameof(CanImportAddOns));
        });

        RefreshCommands();
    }

    protected abstract void SetupsInitialized();

    /// <summary>
    /// A setup change reloads its versions and re-checks that a setup is selected. A null selection
    /// clears Versions without loading new ones.
    /// </summary>
    private void SelectedSetupChanged(PropertyChangedMessage<Selectable<IProductKey>> msg)
    {
        WarningText = null;
        if (msg.Sender != Setups)
        {
            return;
        }

        RefreshVersions(msg.NewValue?.Inner);
        OnPropertyChanged(nameof(CanImportAddOns));
        Validate(nameof(Setups));
    }

    protected void  RefreshVersions(IProductKey productKey)
    {
        SharedInstallation = null;
        Versions.Clear();

        // With a null key, Versions stays empty, and the Versions check is not re-run here.
        if(productKey != null)
        {
            IObservable<Selectable<IProductId>> availableVersions = AvailableVersions(productKey);
            Versions.Initialize(availableVersions, VersionsInitialized);
            Validate(nameof(Versions));
        }

        RefreshCommands();
    }

    protected abstract void VersionsInitialized();

    /// <summary>
    /// Recomputes everything that depends on the version. SharedInstallation is found only for a
    /// modular setup, by matching ProductId against the local installations. Separate repositories
    /// are switched off when they can no longer be toggled. Name is validated because its rules
    /// apply only when SharedInstallation is set.
    /// </summary>
    private void SelectedVersionChanged(PropertyChangedMessage<Selectable<IProductId>> msg)
    {
        WarningText = null;
        if(msg.Sender != Versions)
        {
            return;
        }

        SharedInstallation = null;
        if(IsModularSetupSelected && Setups.SelectedItem != null && msg.NewValue != null)
        {
            IProductId id = msg.NewValue.Inner;
            SharedInstallation = Installations.Items.FirstOrDefault(existing => existing.ProductId.Equals(id));
            OnPropertyChanged(nameof(SharedInstallation));
            OnPropertyChanged(nameof(Name));
        }

        if (NewInstallationParameter != null)
        {
            NewInstallationParameter.Version = Versions.SelectedItem?.Inner;
        }

        // The name box is shown only when a new installation will sit beside an existing modular
        // one.
        IsInstallationNameVisible = Setups.SelectedItem?.Inner.IsModular == true && SharedInstallation != null;
        if(SeparateRepositories && !CanToggleSeparateRepositories)
        {
            SeparateRepositories = false;
        }
        OnPropertyChanged(nameof(CanToggleSeparateRepositories));
        RefreshCommands();
        Validate(nameof(Name));
        Validate(nameof(Versions));
    }

    /// <summary>
    /// A null selection is ignored, so clearing the installation does not also clear an add-on
    /// file.
    /// </summary>
    private void SelectedInstallationChanged(PropertyChangedMessage<Installation> msg)
    {
        if(msg.Sender != Installations || msg.NewValue == null)
        {
            return;
        }

        AddOnConfigurationFile = null;
        Validate(nameof(PackageChannels));
    }

    /// <summary>
    /// Validation runs first, even for messages that are ignored. The method continues only when
    /// the new channel has a non-null name that differs from the current repository's name. For
    /// example, switching from a channel named "a" to "b" reloads setups, while reselecting "a" or
    /// selecting null does not.
    /// </summary>
    private void SetupChannelChanged(PropertyChangedMessage<ISetupRepository> msg)
    {
        Validate(nameof(SetupChannels));
        if(msg.Sender != SetupChannels || msg.NewValue?.Name?.Equals(_setupRepository?.Name, StringComparison.InvariantCulture) != false)
        {
            return;
        }

        _setupRepository = _setupRepositoryProvider[msg.NewValue.Name];
        if (NewInstallationParameter != null)
        {
            NewInstallationParameter.SetupChannel = msg.NewValue.Name;
        }
        RefreshSetups();
    }

    /// <summary>
    /// Same name check as SetupChannelChanged. An add-on channel change affects only the add-on
    /// source, so setups are not reloaded.
    /// </summary>
    private void PackageChannelChanged(PropertyChangedMessage<IPackageRepository> msg)
    {
        Validate(nameof(PackageChannels));
        if(msg.Sender != PackageChannels || msg.NewValue?.Name?.Equals(_packageRepository?.Name, StringComparison.InvariantCulture) != false)
        {
            return;
        }

        _packageRepository = _packageRepositoryProvider[msg.NewValue.Name];
        if (NewInstallationParameter != null)
        {
            NewInstallationParameter.AddOnChannel = msg.NewValue.Name;    
        }
        
        RefreshCommands();
    }

    /// <summary>
    /// Both commands are notified through the dispatcher wrapper that the collections also use.
    /// </summary>
    protected virtual void RefreshCommands()
    {
        _currentDispatcherWrapper.Invoke(() =>
        {
            InstallCommand.RaiseCanExecuteChanged();
            ClearAddOnConfigurationCommand.NotifyCanExecuteChanged();
        });
    }

    /// <summary>
    /// Resets the page, restores channels from settings, loads local installations and selects a
    /// platform. Setting the platform fires SelectedArchitectureChanged, which starts the setup and
    /// version cascade.
    /// </summary>
    public async Task ActivateAsync(object parameter)
    {
        Standby();
        Models.Settings settings = _settingsProvider.GetSettings();
        _setupRepository   = _setupRepositoryProvider[settings.SetupChannel];
        // Repositories are taken from settings before the channel items are selected. Because of
        // that, the name check in the channel handlers finds equal names and does not reload here.
        _packageRepository = _packageRepositoryProvider[settings.AddOnChannel];

        PackageChannels.SelectedItem = PackageChannels.Items.FirstOrDefault(x => x.Name.Equals(_packageRepository?.Name, StringComparison.InvariantCulture));
        SetupChannels.SelectedItem   = SetupChannels.Items.FirstOrDefault(x => x.Name.Equals(_setupRepository?.Name, StringComparison.InvariantCulture));

        // Sandbox installations are left out, so they can neither be shared nor used as an add-on
        // source.
        await Task.Run(() => Installations.Initialize(_installationTarget.GetLocalInstallations().Where(x => x.Info is not ISandboxInstallationInfo)));

        // A preselected product id sets both the preselected key and version to the same object
        // and picks the platform from its Bit value. Any other parameter, including null, falls
        // back to the target machine's architecture.
        switch(parameter)
        {
            case ArtifactId<SetupKey, SetupVersion> id:
            {
                IProductId version = id.ToProductId(_installationProviders);
                _preselectedKey        = version;
                _preselectedVersion    = version;
                Platforms.SelectedItem = (Architecture)version.Bit;
                break;
            }
            case IProductId productId:
            {
                _preselectedKey        = productId;
                _preselectedVersion    = productId;
                Platforms.SelectedItem = (Architecture)productId.Bit;
                break;
            }
            default:
            {
                Platforms.SelectedItem = _installationTarget.GetArchitecture();
                break;
            }
        }
        RefreshCommands();
    }

    /// <summary>
    /// The parameter is cast directly, so anything other than a NewInstallationParameter throws.
    /// Its Version drives the preselection in ActivateAsync.
    /// </summary>
    public async Task Execute(object parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        WizardHost             = host;
        NewInstallationParameter = (NewInstallationParameter) parameter;
        WizardHost.SetButtonText(Resources.Next);
        await ActivateAsync(NewInstallationParameter.Version);
    }

    /// <summary>
    /// The wizard's Standby does nothing; the public Standby below is the one ActivateAsync calls.
    /// </summary>
    Task IWizardPage.Standby()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Always succeeds; moving forward is gated instead through EnableNext and DisableNext in
    /// Validate.
    /// </summary>
    public Task<bool> ValidateAsync()
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Null-conditional calls let this run on a partly built instance.
    /// </summary>
    public void Standby()
    {
        Installations?.Clear();
        Versions?.Clear();
        Setups?.Clear();
        SharedInstallation = null;
        OnPropertyChanged(nameof(CanImportAddOns));
    }

    public IViewModelCollection<Architecture>             Platforms        { get; }
    public IViewModelCollection<ISetupRepository>         SetupChannels    { get; }
    public IViewModelCollection<IPackageRepository>       PackageChannels  { get; }
    public IViewModelCollection<Selectable<IProductKey>>  Setups           { get; }
    public IViewModelCollection<Selectable<IProductId>>   Versions         { get; }
    public IViewModelCollection<Installation>             Installations    { get; }

    public bool IsInstallationNameVisible
    {
        get => _isInstallationNameVisible;
        set => SetProperty(ref _isInstallationNameVisible, value);
    }
    
    public Installation SharedInstallation
    {
        get => _sharedInstallation;
        set => SetProperty(ref _sharedInstallation, value);
    }
    
    public string AddOnConfigurationFile
    {
        get => _addOnConfigurationFile;
        set => SetProperty(ref _addOnConfigurationFile, value);
    }
    
    /// <summary>
    /// The setter also copies the value into the wizard parameter and re-evaluates the toggle
    /// state.
    /// </summary>
    public bool SeparateRepositories
    {
        get => _separateRepositories;
        set
        {
            SetProperty(ref _separateRepositories, value);
            if (NewInstallationParameter != null)
            {
                NewInstallationParameter.SeparateRepositories = value;
            }
            OnPropertyChanged(nameof(CanToggleSeparateRepositories));
        }
    }

    public bool CanToggleSeparateRepositories
    {
        get
        {
            if(Versions.SelectedItem != null && (Versions.SelectedItem.Inner.Generation < Generation19Version || Versions.SelectedItem.Inner.Generation == Generation19Version && Versions.SelectedItem.Inner.Version < Patch6Version) || SharedInstallation != null)
            {
                SeparateRepositoriesToolTip = Resources.CanNotCreateSeparateRepositoriesToolTip;
                return false;
            }

            SeparateRepositoriesToolTip = Resources.ToolTipSeparateRepositories;
            return true;
        }
    }

    public AsyncCommand InstallCommand              { get; }
    public RelayCommand SelectAddOnConfigurationCommand { get; }
    public RelayCommand ClearAddOnConfigurationCommand  { get; }

    private bool IsModularSetupSelected => Setups.SelectedItem?.Inner.IsModular == true;

    /// <summary>
    /// A selected installation takes precedence: its add-ons are used, minus those the config marks
    /// NoInstall. Otherwise, an existing add-on configuration file is imported. With neither
    /// source, the result is empty. The installation's add-ons are filtered by the config; the
    /// file's contents are not.
    /// </summary>
    protected IEnumerable<PackageInfo> GetPackagesToInstall()
    {
        IEnumerable<PackageInfo> packages = Enumerable.Empty<PackageInfo>();
        if(Installations.SelectedItem != null)
        {
            Config config = _settingsProvider.GetConfig();
            packages = Installations.SelectedItem.AddOns.Select(addOn => new PackageInfo(addOn)).Where(x => !config.NoInstall(x.Key.Id));
        }
        else if(File.Exists(AddOnConfigurationFile))
        {
            packages = _importExport.ImportAddOnConfiguration(AddOnConfigurationFile);
        }

        return packages;
    }

    /// <summary>
    /// Errors for the property are cleared first, so a case whose guard fails leaves that property
    /// valid. Property names not handled here only get cleared.
    /// </summary>
    protected void Validate(string propertyName)
    {
        ClearErrors(propertyName);

        switch(propertyName)
        {
            case nameof(Setups) when Setups?.SelectedItem == null:
                AddError(propertyName, Resources.Error_NoSetupSelected_Info);
                break;
            case nameof(Versions):
            {
                if(!IsVersionSelected())
                {
                    AddError(propertyName, Resources.Error_NoVersionSelected_Info);
                }

                if(IsNonModularVersionAlreadyInstalled())
                {
                    AddError(propertyName, Resources.ErrorSelectedVersionAllreadyInstalled);
                }

                break;
            }
            case nameof(SetupChannels) when IsSetupRepositoryInValid():
                AddError(propertyName, Resources.Error_InvalidSetupRepository_Info);
                break;
            case nameof(PackageChannels) when IsPackageRepositoryInValid():
                AddError(propertyName, Resources.Error_InvalidAddOnRepository_Info);
                break;
            case nameof(Name):
                ValidateName(nameof(Name));
                break;
        }

        // HasErrors covers every property, so one remaining error elsewhere keeps Next disabled.
        // Before Execute sets a host, only the error state changes.
        if(WizardHost is not null)
        {
            if(HasErrors)
            {
                WizardHost.DisableNext();
            }
            else
            {
                WizardHost.EnableNext();
            }
        }
    }

    private bool IsVersionSelected()
    {
        return Versions?.SelectedItem != null;
    }

    /// <summary>
    /// True when the shared installation's product id is explicitly non-modular; a null id counts
    /// as false.
    /// </summary>
    private bool IsNonModularVersionAlreadyInstalled()
    {
        return SharedInstallation?.ProductId?.IsModular == false;
    }

    /// <summary>
    /// A missing setup channel is an error only when no existing installation is being shared.
    /// </summary>
    private bool IsSetupRepositoryInValid()
    {
        return (_setupRepository == null || string.IsNullOrEmpty(_setupRepository.Name)) &&
               SharedInstallation == null;
    }

    /// <summary>
    /// A missing add-on channel is an error only when an add-on source, either an installation or a
    /// file, has been chosen.
    /// </summary>
    private bool IsPackageRepositoryInValid()
    {
        return (_packageRepository == null || string.IsNullOrEmpty(_packageRepository.Name)) &&
               (Installations.SelectedItem is not null || 
                AddOnConfigurationFile is not null);
    }

    /// <summary>
    /// Applies only when sharing an installation, and stops at the first failed rule: empty,
    /// invalid characters, the reserved "Default" compared case-insensitively, or a clash with the
    /// shared installation's additional folders.
    /// </summary>
    private void ValidateName(string propertyName)
    {
        if(SharedInstallation != null)
        {
            if(string.IsNullOrWhiteSpace(Name))
            {
                AddError(propertyName, Resources.Error_InstallationNameEmpty);
            }
            else if(!Name.IsValidInstallationName())
            {
                AddError(propertyName, Resources.Error_InstallationNameInvalidChars);
            }
            else if(Name.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                AddError(propertyName, string.Format(Resources.Error_InstallationNameCannotBe_0, "Default"));
            }
            else if(SharedInstallation.GetAdditionalFolders().Any(f => f.EqualsInstallationName(Name)))
            {
                AddError(propertyName, Resources.Error_InstallationWithNameAlreadyExists);
            }
        }
    }

    /// <summary>
    /// Unknown properties get an empty list rather than null.
    /// </summary>
    public IEnumerable GetErrors(string propertyName)
    {
        return _errors.TryGetValue(propertyName, out var errors) ? errors : new List<string>();
    }

    /// <summary>
    /// ErrorsChanged is raised only when something was actually removed.
    /// </summary>
    protected void ClearErrors(string propertyName)
    {
        if(_errors.ContainsKey(propertyName))
        {
            _errors.Remove(propertyName);
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Replaces any list stored for the property, so each key holds one message, and ErrorsChanged
    /// is always raised.
    /// </summary>
    protected void AddError(string propertyName, string errorMessage)
    {
        _errors[propertyName] = new List<string> {errorMessage};
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
    }

    protected abstract IObservable<Selectable<IProductKey>>            AvailableSetups();

    protected abstract IObservable<Selectable<IProductId>>             AvailableVersions(IProductKey productKey);

    public string WarningText
    {
        get => _warningText;
        set => SetProperty(ref _warningText, value);
    }

    public string SeparateRepositoriesToolTip
    {
        get => _separateRepositoriesToolTip;
        set => SetProperty(ref _separateRepositoriesToolTip, value);
    }

    /// <summary>
    /// True when the selected setup's generation has major above 4, or major 4 with minor at least
    /// 1. For example, 4.0 gives false, 4.1 gives true and 5.0 gives true. No setup selected gives
    /// false.
    /// </summary>
    public bool CanImportAddOns
    {
        get
        {
            Version generation = Setups.SelectedItem?.Inner?.Generation;
            if(generation == null)
            {
                return false;
            }

            if(generation.Major > 4)
            {
                return true;
            }

            if(generation is {Major: 4, Minor: >= 1})
            {
                return true;
            }

            return false;
        }
    }
}
