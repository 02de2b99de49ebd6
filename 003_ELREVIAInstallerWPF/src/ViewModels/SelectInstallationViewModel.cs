/*
 * Drives a page where the user picks an installation. ActivateAsync takes a
 * SelectInstallationViewModelParameter whose delegates load the list and texts, apply the chosen
 * installation, and create a suitable new one. RefreshInfos copies a SelectInstallationViewValues
 * result into the bound properties. It runs once on activation and again after a failed apply, so
 * the page shows fresh data. ContinueEnabled follows SelectedItem, but an error text from a
 * refresh forces it off. When the values ask for autostart and exactly one installation is listed,
 * the page selects it and continues without user input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.ViewModels;
public sealed class SelectInstallationViewModel : ViewModelBase, IActivatable
{
    private string _explanation;
    private string _error;
    private bool   _continueEnabled;
    private bool _showCreateNewButton;
    private bool _isCreateNewButtonDisabled;
    private bool _isWarning;
    private string _createNewButtonToolTip;
    private Installation                   _selectedItem;
    private IEnumerable<Installation>      _installations;
    private IAsyncCommand                  _continueCommand;
    /// <summary>
    /// Stored so RefreshInfos can call it again after activation; it stays null until ActivateAsync
    /// accepts a complete parameter.
    /// </summary>
    private Func<Task<SelectInstallationViewValues>> _installationsInformation;
    private IAsyncCommand _createSuitableInstallationCommand;
    private readonly ILogger<SelectInstallationViewModel> _logger;

    public bool ShowCreateNewButton
    {
        get => _showCreateNewButton;
        set => SetProperty(ref _showCreateNewButton, value);
    }

    public bool IsCreateNewButtonDisabled
    {
        get => _isCreateNewButtonDisabled;
        set => SetProperty(ref _isCreateNewButtonDisabled, value);
    }

    public string CreateNewButtonToolTip
    {
        get => _createNewButtonToolTip;
        set => SetProperty(ref _createNewButtonToolTip, value);
    }

    public bool IsWarning
    {
        get => _isWarning;
        set => SetProperty(ref _isWarning, value);
    }

    public string Explanation
    {
        get => _explanation;
        set => SetProperty(ref _explanation, value);
    }

    public string Error
    {
        get => _error;
        set => SetProperty(ref _error, value);
    }

    public bool ContinueEnabled
    {
        get => _continueEnabled;
        set => SetProperty(ref _continueEnabled, value);
    }

    public Installation SelectedItem
    {
        get => _selectedItem;
        set
        {
            SetProperty(ref _selectedItem, value);
            // Any non-null selection enables Continue, and clearing the selection disables it;
            // RefreshInfos can still force it off when an error is reported.
            ContinueEnabled = value != null;
        }
    }

    private bool _continueCommandIsRunning;

    /// <summary>
    /// True only while ApplySelection is awaited; the finally block resets it even when the
    /// delegate throws.
    /// </summary>
    public bool ContinueCommandIsRunning
    {
        get => _continueCommandIsRunning;
        private set
        {
            SetProperty(ref _continueCommandIsRunning, value);
        }
    }

    public IEnumerable<Installation> Installations
    {
        get => _installations;
        private set => SetProperty(ref _installations, value);
    }

    public IAsyncCommand ContinueCommand
    {
        get => _continueCommand;
        private set => SetProperty(ref _continueCommand, value);
    }

    public IAsyncCommand CreateSuitableInstallationCommand
    {
        get => _createSuitableInstallationCommand;
        private set => SetProperty(ref _createSuitableInstallationCommand, value);
    }


    /// <summary>
    /// Copied from the latest RefreshInfos result; only the value after the first refresh in
    /// ActivateAsync decides the automatic continue.
    /// </summary>
    public bool Autostart { get; private set; }

    public SelectInstallationViewModel(ILogger<SelectInstallationViewModel> logger)
    {
        _logger = logger;
    }

    public async Task ActivateAsync(object parameter)
    {
        // CreateSuitableInstallation is not checked here, so only ApplySelection and
        // GetInstallationsInformation must be non-null for the page to work.
        if (parameter is SelectInstallationViewModelParameter modelParameter &&
            modelParameter.GetInstallationsInformation != null &&
            modelParameter.ApplySelection != null)
        {
            _installationsInformation = modelParameter.GetInstallationsInformation;

            CreateSuitableInstallationCommand = new AsyncCommand(
                execute: async () => { await CreateSuitableInstallation(modelParameter.CreateSuitableInstallation); });

            // The body runs on a thread-pool thread via Task.Run, so ApplySelection and the
            // property updates happen off the calling thread.
            ContinueCommand = new AsyncCommand(() => Task.Run(async () =>
            {
                ContinueCommandIsRunning = true;
                bool executionResult;
                try
                {
                    executionResult = await modelParameter.ApplySelection(SelectedItem);
                }
                finally
                {
                    ContinueCommandIsRunning = false;
                }

                // A false result reloads the list and texts; an exception from ApplySelection
                // skips this refresh and propagates out of the Task.Run body.
                if (!executionResult)
                    await RefreshInfos();
            }));


            await RefreshInfos();

            // Example: with Autostart true and one installation, that one is selected and Continue
            // runs; with two or more the user must choose.
            if (Autostart && Installations.Count() == 1)
            {
                //skippen wir direkt
                SelectedItem = Installations.First();
                ContinueCommand.Execute(null);
            }
        }
        else
        {
            // An incomplete or wrong parameter leaves the commands unset and shows a generic error
            // with Continue disabled.
            Error = Resources.SignInfo_UnknownError;
            ContinueEnabled = false;
        }
    }

    private async Task RefreshInfos()
    {
        var res = await _installationsInformation();

        Error = res.Error;
        // This only disables Continue; an empty error does not re-enable it, so it stays as
        // SelectedItem last set it.
        if (!string.IsNullOrEmpty(Error))
            ContinueEnabled = false;

        // Missing button properties fall back to a hidden, enabled, non-warning button.
        ShowCreateNewButton = res.CreateNewButtonProperties?.IsVisible ?? false;
        IsCreateNewButtonDisabled = res.CreateNewButtonProperties?.IsDisabled ?? false;
        IsWarning = res.CreateNewButtonProperties?.IsWarning ?? false;

        // Without button properties the tooltip keeps its previous value.
        if (res.CreateNewButtonProperties is not null)
            CreateNewButtonToolTip = res.CreateNewButtonProperties.ToolTip;
        
        Explanation = res.Explanation;
        
        Installations = res.Installations;

        Autostart = res.Autostart;
    }

    //
    // Called when the page is navigated away from.
    //
    // There is nothing to clean up for this view model.
    //
    // Throws:
    //   None
    //
    public void Standby()
    {
    }

    private async Task CreateSuitableInstallation(Func<Task<bool>> createInstallation)
    {
        // Clears any earlier error before the attempt, so a message shown afterwards belongs to
        // this run.
        Error = string.Empty;
        var success = false;

        try
        {
            success = await createInstallation();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
        }

        // A false result and a caught exception, where success stays false, both produce the same
        // error text.
        if (!success)
            Error = Resources.Error_FailedToCreateSuitableInstallation + Environment.NewLine + Resources.TryAgainLaterOrUseOtherInstallation;
    }
}

/// <summary>
/// Carries the three delegates the page calls: apply a selection (true on success), load the page
/// values, and create a suitable installation.
/// </summary>
public class SelectInstallationViewModelParameter(
    Func<Installation, Task<bool>> command,
    Func<Task<SelectInstallationViewValues>> installations,
    Func<Task<bool>> createSuitableInstallationCommand)
{
    public Func<Installation, Task<bool>> ApplySelection { get; } = command;
    public Func<Task<SelectInstallationViewValues>> GetInstallationsInformation { get; } = installations;
    public Func<Task<bool>> CreateSuitableInstallation { get; } = createSuitableInstallationCommand;
}

/// <summary>
/// Snapshot that RefreshInfos shows; autostart defaults to false and, without button properties,
/// the create button is hidden.
/// </summary>
public class SelectInstallationViewValues(
    IEnumerable<Installation> installations,
    string explanation,
    string error,
    bool autoStart = false,
    CreateSuitableInstallationButtonProperties createNewButtonProperties = null)
{
    public string Explanation { get; } = explanation;
    public IEnumerable<Installation> Installations { get; } = installations;
    public string Error { get; } = error;
    public bool Autostart { get; } = autoStart;
    public CreateSuitableInstallationButtonProperties CreateNewButtonProperties { get; } = createNewButtonProperties;
}

/// <summary>
/// The defaults describe a hidden, enabled, non-warning button with an empty tooltip.
/// </summary>
public class CreateSuitableInstallationButtonProperties
{
    public bool IsVisible { get; set; } = false;
    public bool IsDisabled { get; set; } = false;
    public bool IsWarning { get; set; } = false;
    public string ToolTip { get; set; } = string.Empty;
}
