/*
 * Wizard page that copies an existing installation into a new sandbox directory and reports the
 * copy progress through the ISandboxProgressViewModel properties. The copy runs on a worker
 * thread, and the progress handler mirrors each report into Current, Max and Description. The
 * result goes to the finish page through the shared BaseSandboxActivateParameter. If the target
 * lies inside a sandbox or the copy fails, the page stores a warning text, clears SandBoxPath and
 * aborts the wizard. On success it stores a security notice plus any write-access details and
 * navigates forward.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Services.Sandbox;
using ELREVIA.Installer.Utils;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Utils;
using ELREVIA.Installer.WPF.ViewModels.Wizard;
using CommunityToolkit.Mvvm.Messaging;

namespace ELREVIA.Installer.WPF.ViewModels.Sandbox.DuplicateSandbox;

public class DuplicateSandboxProgressViewModel : ViewModelBase, IWizardPage, ISandboxProgressViewModel
{
    private readonly ISandBoxService _sandBoxService;
    private int _current;
    private int _max;
    private string _description;

    public int Max
    {
        get => _max;
        set
        {
            SetProperty(ref _max, value);
            // IsIndeterminate is derived from Max, so its change is raised here; a report with Max
            // 0 switches the bar to indeterminate, and a later report with Max 250 switches it
            // back.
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

    public bool IsIndeterminate => Max == 0;

    public DuplicateSandboxProgressViewModel(ISandBoxService sandBoxService)
    {
        _sandBoxService = sandBoxService;
    }

    public async Task Execute(object? parameter, CancellationToken cancellationToken, IWizardHost host)
    {
        // no backwards navigation possible from the progress page
        host.DisableBack();
        host.DisableNext();

        if (parameter is BaseSandboxActivateParameter baseSandboxActivateParameter)
        {
            // This check runs before any copying, so a nested target fails fast; SandBoxPath is
            // cleared so that a new directory must be chosen.
            if (SandboxUtils.DirectoryIsInsideSandbox(baseSandboxActivateParameter.SandBoxPath))
            {
                baseSandboxActivateParameter.FinishedText = Resources.DirectoryInsideSandboxDirectory +
                                                            Environment.NewLine + Resources.PleaseSelectAnotherDirectory;
                baseSandboxActivateParameter.IsWarning = true;
                baseSandboxActivateParameter.SandBoxPath = null;
                await host.Abort();
                return;
            }

            var progress = new SandBoxProgress();

            progress.ProgressChanged += ProgressOnProgressChanged;
            
            // Task.Run keeps the synchronous copy off the UI thread. It gets
            // CancellationToken.None so the task always starts, while the wizard token goes to
            // CopySandbox itself. The tuple carries the out value out of the lambda.
            var (success, writeAccessInformation) = await Task.Run(() =>
            {
                var success = _sandBoxService.CopySandbox(baseSandboxActivateParameter.Installation, baseSandboxActivateParameter.SandBoxPath,
                    out string writeAccessInformation, progress, cancellationToken);

                return (success, writeAccessInformation);
            }, CancellationToken.None);
            
            if (!success)
            {
                // Failure is reported twice: once as an app-wide notification through Messenger,
                // and once as FinishedText for the finish page after the abort.
                Messenger.Send(new NotificationMessage(Resources.FailedDuplicateSandbox));
                baseSandboxActivateParameter.FinishedText = Resources.FailedDuplicateSandbox;
                baseSandboxActivateParameter.IsWarning = true;
                baseSandboxActivateParameter.SandBoxPath = null;
                await host.Abort();
                return;
            }
            
            var writeAccessInformationStringBuilder = new System.Text.StringBuilder();
            // AppendLine followed by Append(NewLine) leaves a blank line between the notice and
            // the details. When no write-access text is returned, only the notice remains.
            writeAccessInformationStringBuilder.AppendLine(Resources.SandboxCreateSecurity);
            if (!string.IsNullOrEmpty(writeAccessInformation))
            {
                writeAccessInformationStringBuilder.Append(Environment.NewLine);
                writeAccessInformationStringBuilder.Append(writeAccessInformation);
            }
            baseSandboxActivateParameter.FinishedText = writeAccessInformationStringBuilder.ToString();
            // IsWarning is set even on success, so the finish page shows the security notice in
            // warning style.
            baseSandboxActivateParameter.IsWarning = true;

            progress.ProgressChanged -= ProgressOnProgressChanged;

            await host.Navigate(NavigationDirection.Forward);
        }
    }

    /// <summary>
    /// Each report replaces all three values, so a report without counts resets the bar to
    /// indeterminate.
    /// </summary>
    private void ProgressOnProgressChanged(object? sender, SandBoxProgressInfo e)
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
