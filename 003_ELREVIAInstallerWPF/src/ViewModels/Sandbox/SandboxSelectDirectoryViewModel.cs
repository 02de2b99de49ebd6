using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.Input;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox;

/// <summary>
/// Controls the sandbox folder selection
/// </summary>
public class SandboxSelectDirectoryViewModel : ViewModelBase, IWizardPage
{
    /// <summary>
    /// Wizard page where the user picks the target folder; Next stays disabled until a folder is
    /// chosen.
    /// </summary>
    private readonly ISandBoxServiceUIWrapper _sandBoxServiceUIWrapper;
    public ICommand SelectFolderCommand { get; }
    private string? _sandBoxPath;

    public string? SandBoxPath
    {
        get => _sandBoxPath;
        set => SetProperty(ref _sandBoxPath, value);
    }

    private BaseSandboxActivateParameter? _parameter;
    private IWizardHost? _host;

    public SandboxSelectDirectoryViewModel(ISandBoxServiceUIWrapper sandBoxServiceUIWrapper)
    {
        _sandBoxServiceUIWrapper = sandBoxServiceUIWrapper;
        SelectFolderCommand = new RelayCommand(SelectFolder);
    }
    
    // method that is called from the wizard host. We use it to get additional information for this wizard
    // in this case, we retrieve the sandbox parameter that we are working on
    public Task Execute(object? parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        // Host is kept for SelectFolder, which re-enables Next once a folder is chosen.
        _host = host;
        // no backwards navigation possible from the sandboxSelectDirectory
        _host!.DisableBack();
        // unless we have actually selected a directory, we will not continue
        _host.DisableNext();

        // With any other parameter type the chosen path is only kept locally and not passed on to
        // later pages.
        if (parameter is BaseSandboxActivateParameter sandboxParameter)
        {
            _parameter = sandboxParameter;
        }
        return Task.CompletedTask;
    }

    public Task Standby()
    {
        return Task.CompletedTask;
    }

    public Task<bool> ValidateAsync()
    {
        return Task.FromResult(true);
    }

    /// <summary>
    /// Selects the folder of a sandbox
    /// </summary>
    private void SelectFolder()
    {
        // Installation and purpose are null when no sandbox parameter was given.
        var sandboxPath = _sandBoxServiceUIWrapper.SelectSandboxDirectory(_parameter?.Installation, _parameter?.SandboxPurpose);
        // a selection was made, store the path and allow to continue.
        if (!string.IsNullOrEmpty(sandboxPath))
        {
            SandBoxPath = sandboxPath;
            if (_parameter != null)
            {
                _parameter.SandBoxPath = SandBoxPath;
            }
            _host!.EnableNext();
        }
    }
}
