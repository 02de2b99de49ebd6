using System.CommandLine;
using System.CommandLine.Invocation;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Messages;
using ELREVIA.Installer.WPF.Services;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.Commands;

/// <summary>
/// Runs an installer plan exported to a file, e.g. "exe &lt;file&gt; --contentRoot &lt;dir&gt;", as
/// the elevated copy of the program started by <see cref="ForwardingInstallerPlanRunner"/>. The plan
/// runs in the "run-installer-plan" dialog; exit code 0 means it succeeded.
/// </summary>
internal sealed class ExecuteCommand : GUICommand
{
    private readonly IInstallationImportExport _importExport;
    private readonly INavigator _navigator;
    private readonly ILogger<ExecuteCommand> _logger;

    public ExecuteCommand(IInstallationImportExport importExport, INavigator navigator, ILogger<ExecuteCommand> logger)
        : base(CommandNames.Execute, Resources.ExecuteCommandDescription)
    {
        _importExport = importExport;
        _navigator = navigator;
        _logger = logger;
        AddArgument(new Argument<FileInfo>("plan", Resources.PlanFileArgumentDescription));
        AddOption(new Option<string>(OptionNames.ContentRoot));
        Handler = CommandHandler.Create<FileInfo>(ExecuteAsync);
    }

    private async Task<int> ExecuteAsync(FileInfo plan)
    {
        try
        {
            var installerPlan = _importExport.ImportInstallerPlan(plan.FullName);
            var result = await _navigator.ShowDialogAsync("run-installer-plan", installerPlan.Name, new InstallerPlanMessage(installerPlan));
            return result == true ? 0 : 1;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to run the installer plan {File}", plan?.FullName);
            return 1;
        }
    }
}
