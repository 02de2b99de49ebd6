/*
 * Runs sandbox creation from an existing installation as a wizard step and shows its progress.
 * Execute disables back and next, then passes the incoming parameter's installation and path to
 * the sandbox service on a worker thread. Each progress report is copied into Current, Max and
 * Description. The outcome is written back into the same parameter object for later pages. Failure
 * aborts the wizard, and success navigates forward.
 */
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox.CreateSandboxFromInstallation;

public class CreateSandboxProgressViewModel : ViewModelBase, IWizardPage, ISandboxProgressViewModel
{
    private readonly ISandBoxService _sandBoxService;
    private int _current;
    private int _max;
    private string _description;
    private BaseSandboxActivateParameter _parameter;
    
    public int Max
    {
        get => _max;
        set
        {
            SetProperty(ref _max, value);
            // IsIndeterminate is computed from Max, so its change notification has to be raised by
            // hand whenever Max is set.
            OnPropertyChanged(nameof(IsIndeterminate));
        }
    }

    public int Current
    {
        get => _current;
        set => SetProperty(ref _current, value);
    }
    
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }
    
    /// <summary>
    /// A Max of zero means no total is known, which also covers the time before the first report,
    /// so the bar shows indeterminate.
    /// </summary>
    public bool IsIndeterminate => Max == 0;

    public CreateSandboxProgressViewModel(ISandBoxService sandBoxService)
    {
        _sandBoxService = sandBoxService;
    }
    public async Task Execute(object parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        host.DisableBack();
        host.DisableNext();

        // With any other parameter type, nothing runs and both navigation buttons stay disabled.
        if (parameter is BaseSandboxActivateParameter p)
        {
            _parameter = p;

            var progress = new SandBoxProgress();
            progress.ProgressChanged += ProgressOnProgressChanged;

            // The service call is synchronous and uses an out parameter. Task.Run keeps it off the
            // UI thread, and a tuple returns both values.
            var outcome = await Task.Run(() =>
            {
                var result = _sandBoxService.CreateSandbox(_parameter.Installation, _parameter.SandBoxPath,
                    out var restrictionMessage, progress, cancellationToken);
                return (result, restrictionMessage);
            });

            if (outcome.result is false)
            {
                Messenger.Send(new NotificationMessage(Resources.FailedCreateSandbox));
                p.FinishedText = Resources.FailedCreateSandbox;
                p.IsWarning = true;
                // Clearing the path leaves no sandbox location in the parameter for later steps.
                p.SandBoxPath = null;
                await host.Abort();
                return;
            }

            var builder = new System.Text.StringBuilder();

            builder.AppendLine( Resources.SandboxCreateSecurity );
            // The service's message is appended after a blank line only when it supplied one.
            if (!string.IsNullOrEmpty(outcome.restrictionMessage))
            {
                // This blank line separates the fixed security notice from the service's text.
                builder.Append( Environment.NewLine );
                builder.Append( outcome.restrictionMessage );
            }
            
            _parameter.FinishedText = builder.ToString();
            _parameter.IsWarning = true;
            
            // Detaching here stops further reports from updating this page after navigation.
            progress.ProgressChanged -= ProgressOnProgressChanged;
            
            await host.Navigate( NavigationDirection.Forward );
        }
    }

    /// <summary>
    /// Runs for each report the progress object raises and copies its values into the bound
    /// properties.
    /// </summary>
    private void ProgressOnProgressChanged(object sender, SandBoxProgressInfo e)
    {
        Current = e.Current;
        Max = e.Max;
        Description = e.Description;
    }

    public Task Standby()
    {
        return Task.CompletedTask;
    }

    public Task<bool> ValidateAsync()
    {
        return Task.FromResult(true);
    }
}
