/*
 * Dialog view model that adds an existing sandbox directory to the sandbox list in the settings.
 * Each assignment to SandBoxPath resets InstallGateway and reruns validation. Validation fills the
 * INotifyDataErrorInfo error map, decides whether the gateway option is allowed, and raises change
 * events for the dependent properties. RegisterSandbox stores the path, freezes a matching local
 * installation that has no channels, and closes the dialog. When a gateway or prerequisites
 * install is needed, it also sends an installer plan whose failure callback reports the components
 * that are still missing. A refresh message is sent last on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using MessageBoxImage = System.Windows.MessageBoxImage;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox;

public class RegisterSandboxDialogViewModel : ViewModelBase, INotifyDataErrorInfo
{
    /// <summary>
    /// Only the SandBoxPath key is ever filled. Information entries count for HasErrors but do not
    /// block OK or the gateway option.
    /// </summary>
    private readonly Dictionary<string, List<NotifyDataError>> _validationErrors = new();
    
    private string _sandBoxPath;
    private readonly IDialogService _dialogService;
    private readonly ISettingsProvider _settingsProvider;
    private readonly INavigator _navigator;
    private bool _securityCheckboxIsChecked;
    private readonly IMessenger _messenger;
    private readonly ISandBoxService _sandBoxService;
    private bool _installGateway;
    private string? _prohibitGatewayInstallationError;
    private readonly IInstallationTarget _installationTarget;
    public ICommand RegisterSandboxCommand { get; }
    public ICommand SelectFolderCommand { get; }

    public string SandBoxPath
    {
        get => _sandBoxPath;
        set
        {
            SetProperty(ref _sandBoxPath, value);
            //Reset the installation of the Gateway whenever the Sandbox Path changes
            InstallGateway = false;

            // Validation runs on every assignment, even when SetProperty found the value
            // unchanged.
            UpdateValidationErrors();
        }
    }

    public bool SecurityCheckboxIsChecked
    {
        get => _securityCheckboxIsChecked;
        set
        {
            SetProperty(ref _securityCheckboxIsChecked, value);
            OnPropertyChanged(nameof(OkButtonEnabled));
        }
    }

    /// <summary>
    /// A path of over 90 characters adds only an Information entry, so OK can still be enabled for
    /// it.
    /// </summary>
    public bool OkButtonEnabled => SecurityCheckboxIsChecked && !string.IsNullOrEmpty(SandBoxPath) && !HasBlockingErrors(nameof(SandBoxPath));

    public bool InstallGateway
    {
        get => _installGateway;
        set => SetProperty(ref _installGateway, value);
    }

    public bool InstallGatewayEnabled
    {
        // The prohibit text is either the first Error message from validation or the
        // gateway-already-installed message, so any of these disables the option.
        get => string.IsNullOrEmpty(_prohibitGatewayInstallationError);
    }

    public string? ProhibitGatewayInstallationError =>
        _prohibitGatewayInstallationError;
    
    public RegisterSandboxDialogViewModel(IDialogService dialogService, ISettingsProvider settingsProvider, INavigator navigator,
        IMessenger messenger, ISandBoxService sandBoxService,
        IInstallationTarget installationTarget)
    {
        _dialogService = dialogService;
        _settingsProvider = settingsProvider;
        _navigator = navigator;
        _messenger = messenger;
        _sandBoxService = sandBoxService;
        _installationTarget = installationTarget;
        RegisterSandboxCommand = new RelayCommand(RegisterSandbox);
        SelectFolderCommand = new RelayCommand(SelectFolder);
    }
    
    private void SelectFolder()
    {
        // If the directory dialog is cancelled, SandBoxPath and its validation stay as they were.
        if (_dialogService.SelectDirectory(out var directory))
        {
            SandBoxPath = directory.FullName;
        }
    }

    private void RegisterSandbox()
    {
        var sandboxRegistered = false;

        // The callback returns whether the settings changed, and the flag is set only when a new
        // entry is added. Entries are compared with exact string equality here, while validation
        // ignores case. For example, an existing "C:\Sb" with path "C:\Sb" gives no add, no freeze
        // and no prerequisites action.
        _settingsProvider.UpdateSettings((settings) =>
            {
                if (settings.Sandboxes.TrueForAll(x => x != SandBoxPath))
                {
                    settings.Sandboxes.Add(SandBoxPath);
                    sandboxRegistered = true;
                    return true;
                }
                return false;
            });
        
        if (sandboxRegistered)
        {
            //search if installation of sandbox is in current installation list & freeze it
            var installation = _installationTarget.GetLocalInstallations().FirstOrDefault(x => x.Info.Location.Equals(SandBoxPath));
            // Freezing applies only to a local installation at this exact location whose add-on
            // and setup channels are both empty.
            if (installation is not null && string.IsNullOrEmpty(installation.Settings.AddOnChannel) && string.IsNullOrEmpty(installation.Settings.SetupChannel))
            {
                _settingsProvider.UpdateSandBoxSettings(installation.Info, settings =>
                {
                    settings.IsFrozen = true;
                    return true;
                });
            }
        }
        
        //save data in temporary variable since we need it for the callback later
        var temporarySandBoxPath = SandBoxPath;
        var temporaryInstallGateway = InstallGateway;
        var plan = new InstallerPlan(Resources.RegisterSandbox, []);

        if (InstallGateway)
        {
            var action = new InstallGatewayAction(SandBoxPath);
            plan.Actions.Add(action);
        }

        // Prerequisites are planned only for a sandbox added by this call that does not already
        // have the same prerequisites.
        if (sandboxRegistered && !_sandBoxService.PrerequisitesOrSameVersionAlreadyInstalled(SandBoxPath))
        {
            var action = new InstallPrerequisitesAction(SandBoxPath);
            plan.Actions.Add(action);
        }
        // The dialog closes before the plan is sent, so any failure appears later as a separate
        // message box.
        _navigator.CloseDialog("register-sandbox", true);

        // With no actions, no plan is sent, and only the refresh below goes out.
        if (plan.Actions.Any())
        {
            _messenger.Send(new InstallerPlanMessage(plan, success =>
            {
                // Only failure is handled; a successful plan needs no extra step.
                if (!success)
                {
                    InstallerPlanFailed(temporarySandBoxPath,
                        temporaryInstallGateway);
                }
            }));
        }

        _messenger.Send(new RefreshInstallationsMessage());
    }

    /// <summary>
    /// Display the message box with the information, that the installation of the additional components has failed
    /// </summary>
    /// <param name="temporarySandBoxPath">path</param>
    /// <param name="temporaryInstallGateway">If true, the gateway should be installed</param>
    internal void InstallerPlanFailed(string temporarySandBoxPath,
        bool temporaryInstallGateway)
    {
        // The current state of the sandbox is queried again, so the message lists only what is
        // still missing. For example, if the gateway is installed but the prerequisites are not,
        // only the prerequisites paragraph appears.
        var prerequisitesOrSameVersionAlreadyInstalled = _sandBoxService.PrerequisitesOrSameVersionAlreadyInstalled(temporarySandBoxPath);
        var gatewayAlreadyInstalled = _sandBoxService.GatewayAlreadyInstalled(temporarySandBoxPath);
        var message = new System.Text.StringBuilder();
        if (!prerequisitesOrSameVersionAlreadyInstalled)
        {
            message.AppendLine(string.Format(Resources.FailedToInstall_0_ForSandboxes,
                Resources.Prerequisites));
            message.AppendLine(temporarySandBoxPath);
            message.AppendLine();
        }

        // Both operands are plain bools, so the non-short-circuit & gives the same result as &&.
        if (!gatewayAlreadyInstalled & temporaryInstallGateway)
        {
            message.AppendLine(string.Format(Resources.FailedToInstall_0_ForSandboxes,
                Resources.Gateway));
            message.AppendLine(temporarySandBoxPath);
        }

        // The message box runs on a thread-pool task, so the plan callback returns without waiting
        // for the user.
        Task.Run(() => _dialogService.ShowMessage(message.ToString(),
            Resources.RegisterSandboxesFailed, image: MessageBoxImage.Warning));
    }
    #region IDataErrorInfo
    /// <summary>
    /// Every failing check adds its own entry. For a directory that does not exist, both the
    /// missing-directory error and the not-a-sandbox error appear, because the .addon file cannot
    /// exist there either. The only caller runs this after the empty check, so Path.Combine gets a
    /// non-empty path.
    /// </summary>
    private void SandBoxPathValidation(List<NotifyDataError> validationMessages)
    {
        if (string.IsNullOrEmpty(SandBoxPath))
        {
            validationMessages.Add(new NotifyDataError
            {
                Message = Resources.Error_SandboxNoDirectorySelected,
                Severity = Severity.Error
            });
        }

        if (!Directory.Exists(SandBoxPath))
        {
            validationMessages.Add(new NotifyDataError
            {
                Message = Resources.Error_SandboxDirectoryDoesntExist,
                Severity = Severity.Error
            });
        }

        // A directory counts as a sandbox only if it has an .addon file at its root.
        if (!File.Exists(Path.Combine(SandBoxPath, ".addon")))
        {
            validationMessages.Add(new NotifyDataError
            {
                Message = Resources.Error_SelectedDirectoryNotASandbox,
                Severity = Severity.Error
            });
        }

        var sandboxes = _settingsProvider.GetSettings().Sandboxes;
        // This duplicate check ignores case, so "c:\sb" matches a stored "C:\Sb".
        if (sandboxes.Contains(SandBoxPath, StringComparer.OrdinalIgnoreCase))
        {
            validationMessages.Add(new NotifyDataError
            {
                Message = Resources.Error_SandboxAlreadyAdded,
                Severity = Severity.Error
            });
        }
    }
    
    private void UpdateValidationErrors()
    {
        // The map and the prohibit text are rebuilt from scratch, so no errors from an earlier
        // path carry over.
        _validationErrors.Clear();
        _prohibitGatewayInstallationError = null;
        // An empty path records no message, but the events are still raised so the view clears old
        // errors and OK becomes disabled.
        if (string.IsNullOrEmpty(SandBoxPath))
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(SandBoxPath)));
            OnPropertyChanged(nameof(ProhibitGatewayInstallationError));
            OnPropertyChanged(nameof(InstallGatewayEnabled));
            OnPropertyChanged(nameof(OkButtonEnabled));
            return;
        }

        var sandBoxPathValidationMessages = new List<NotifyDataError>();

        SandBoxPathValidation(sandBoxPathValidationMessages);
        
        if (!string.IsNullOrEmpty(SandBoxPath) && SandBoxPath.Length > 90)
        {
            sandBoxPathValidationMessages.Add(new NotifyDataError
            {
                Message = Resources.PathExceedsRecommendedLength,
                Severity = Severity.Information
            });
        }

        if (sandBoxPathValidationMessages.Any())
        {
            _validationErrors.Add(nameof(SandBoxPath), sandBoxPathValidationMessages);
            // The prohibit text is null when every message has Information severity, so the
            // gateway check below still runs.
            _prohibitGatewayInstallationError =
                sandBoxPathValidationMessages.FirstOrDefault(x => x.Severity == Severity.Error)?.Message;
        }

        // The gateway check runs only for a path that passed validation, so it is never asked
        // about a missing or non-sandbox directory.
        if (_prohibitGatewayInstallationError == null)
        {
            //search if Gateway is already installed in given path.
            var gatewayExists = _sandBoxService.GatewayAlreadyInstalled(SandBoxPath);
            if (gatewayExists)
            {
                _prohibitGatewayInstallationError = Resources.Error_GatewayAlreadyInstalled;
            }
        }
        
        OnPropertyChanged(nameof(ProhibitGatewayInstallationError));
        OnPropertyChanged(nameof(InstallGatewayEnabled));
        OnPropertyChanged(nameof(OkButtonEnabled));
        // ErrorsChanged is raised after the property events, once the error map is complete.
        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(SandBoxPath)));
    }

    private bool HasBlockingErrors(string name)
    {
        if (_validationErrors.TryGetValue(name, out var messages))
        {
            // Only Error severity blocks; a path with only the length notice returns false.
            return messages.Any(x => x.Severity == Severity.Error);
        }
        return false;
    }

    public IEnumerable GetErrors(string? propertyName)
    {
        // Any other property name gets an empty array rather than null.
        return propertyName switch
        {
            nameof(SandBoxPath) when _validationErrors.TryGetValue(nameof(SandBoxPath), out var errors) => errors,
            _ => Array.Empty<string>()
        };
    }

    public bool HasErrors => _validationErrors.Any();

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;
    #endregion
}
