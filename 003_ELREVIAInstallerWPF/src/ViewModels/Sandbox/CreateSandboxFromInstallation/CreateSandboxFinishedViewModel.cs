/*
 * Final wizard page that shows the FinishedText and IsWarning values that earlier pages wrote into
 * the shared BaseSandboxActivateParameter. Back and Cancel are disabled, and only Next stays
 * enabled to close the wizard.
 */
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.WPF.ViewModels.Wizard;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox.CreateSandboxFromInstallation;

public class CreateSandboxFinishedViewModel : ViewModelBase, IWizardPage
{
    private bool _isWarning;
    private string? _message;

    public bool IsWarning
    {
        get => _isWarning;
        set => SetProperty(ref _isWarning, value);
    }

    public string? Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public Task Execute(object? parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        // For any other parameter type, Message and IsWarning keep their previous values, but the
        // button states below are still applied.
        if (parameter is BaseSandboxActivateParameter sandboxActivateParameter)
        {
            Message = sandboxActivateParameter.FinishedText;
            IsWarning = sandboxActivateParameter.IsWarning;
        }
        // no backwards navigation possible from the finish page
        host.DisableBack();
        // finishing possible
        host.EnableNext();
        // but aborting no more possible
        host.DisableCancel();
        return Task.CompletedTask;
    }

    public Task Standby()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// The page has no input, so validation always passes.
    /// </summary>
    public Task<bool> ValidateAsync()
    {
        return Task.FromResult(true);
    }
}
