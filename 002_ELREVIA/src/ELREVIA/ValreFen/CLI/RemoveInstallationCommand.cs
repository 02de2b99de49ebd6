/*
 * Uninstalls one installation identified by its location. Unless interactive mode is on, processes
 * running from that location are first killed by name, and the location is checked again. Only
 * when nothing is running does the uninstall proceed, returning 0 or -1. If processes remain,
 * their names go to the error stream and -2 is returned, which separates this case from lookup or
 * uninstall failures.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using ELREVIA.Installer.Services;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to remove a previously existing Automation Platform installation.
    /// </summary>
    public sealed class RemoveInstallationCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;
        private readonly IShellService _shellService;

        public RemoveInstallationCommand(IInstallationTarget installationTarget, IShellService shellService) : base("--removeInstallation", Resources.RemoveInstallationSwitchDescription)
        {
            _installationTarget = installationTarget;
            _shellService = shellService;

            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new InteractiveOption());
            Handler = CommandHandler.Create<RemoveInstallationCommandParameters>(RemoveInstallationAsync);
        }

        public async Task<int> RemoveInstallationAsync(RemoveInstallationCommandParameters args)
        {
            var installation = Common.GetInstallation(_installationTarget, args.Location, args.Console);

            // A location that resolves to no installation returns -1 without touching any process.
            if (installation is null)
            {
                return -1;
            }

            var runningProcesses = _shellService.GetRunningProcesses(installation.Info.Location);

            if (runningProcesses.Length != 0)
            {
                if (!args.Interactive)
                {
                    // Each process is killed by its file name without extension. The list is then
                    // read again, so only processes that survived keep the uninstall from running.
                    foreach (var process in runningProcesses)
                    {
                        // Kill process
                        _shellService.KillProcessesByName(Path.GetFileNameWithoutExtension(process.Item1));
                    }

                    runningProcesses = _shellService.GetRunningProcesses(installation.Info.Location);
                }
            }

            if (runningProcesses.Length == 0)
            {
                bool result = await _installationTarget.Uninstall(installation, interaction: !args.Interactive);
                return result ? 0 : -1;
            }

            // Reached in interactive mode with processes running, or when killing left some alive;
            // each name goes on its own line after the resource text.
            var processesList = Environment.NewLine + string.Join(Environment.NewLine, runningProcesses.Select((r) => r.Item1));
            args.Console.Error.Write(string.Format(Resources.Error_ProcessesAreRunning_0, processesList));
            return -2;
        }
    }

    public sealed class RemoveInstallationCommandParameters
    {
        public string Location { get; set; }
        public bool Interactive { get; set; }
        public IConsole Console { get; set; }
    }
}
