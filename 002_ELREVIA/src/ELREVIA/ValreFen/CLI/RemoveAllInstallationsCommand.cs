/*
 * Uninstalls every local installation, but only when none of them has a running process. It first
 * walks all installations, printing a checking line for each and collecting the names of processes
 * running from each location. Any running process aborts the command with an error listing them
 * and -1, before anything is uninstalled. Otherwise each installation is uninstalled in turn.
 */
using System.CommandLine;
using System.CommandLine.IO;
using System.CommandLine.Invocation;
using ELREVIA.Installer.Services;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to remove all Automation Platform installations.
    /// </summary>
    public sealed class RemoveAllInstallationsCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IShellService _shellService;

        public RemoveAllInstallationsCommand(IInstallationTarget installationTarget, IShellService shellService) : base("--removeAllInstallations", Resources.RemoveAllInstallationsSwitchDescription)
        {
            _installationTarget = installationTarget;
            _shellService = shellService;
            AddOption(new InteractiveOption());
            Handler = CommandHandler.Create<RemoveAllInstallationsCommandParameters>(RemoveAllInstallationsAsync);
        }

        public async Task<int> RemoveAllInstallationsAsync(RemoveAllInstallationsCommandParameters args)
        {
            var success = true;
            var installations = _installationTarget.GetLocalInstallations(showWarning: false).ToList();
            var runningProcesses = new List<string>();
            var numberOfInstallations = installations.Count;

            for (int i = 0; i < numberOfInstallations; i++)
            {
                var installation = installations.ElementAt(i);
                // The interpolated string wraps the resource text with a carriage return and a
                // counter, then string.Format fills its placeholder with the installation name;
                // for the second of three installations the counter reads (2/3).
                var detectingMessage = string.Format($"\r{Resources.CheckingInstallation_0} ({i + 1}/{numberOfInstallations})", installation.InstallationName);
                args.Console.Out.WriteLine(detectingMessage);
                var processes = _shellService.GetRunningProcesses(installation.Info.Location);

                if (processes.Length != 0)
                {
                    runningProcesses.AddRange(processes.Select((r) => r.Item1));
                }
            }

            // One process name can be reported for several installations, so names are
            // deduplicated before being listed.
            runningProcesses = runningProcesses.Distinct().ToList();

            if (runningProcesses.Any())
            {
                var processesList = Environment.NewLine + string.Join(Environment.NewLine, runningProcesses);
                args.Console.Error.WriteLine(string.Format(Resources.Error_ProcessesAreRunning_0, processesList));
                return -1;
            }

            // A failed uninstall does not stop the loop. Results are ANDed, so one failure makes
            // the exit code -1 while the remaining installations are still attempted.
            foreach (var installation in installations)
            {
                var status = await _installationTarget.Uninstall(installation, interaction: !args.Interactive);
                success &= status;
            }

            return success ? 0 : -1;
        }
    }

    public sealed class RemoveAllInstallationsCommandParameters
    {
        public bool Interactive { get; set; }
        public IConsole Console { get; set; }
    }
}
