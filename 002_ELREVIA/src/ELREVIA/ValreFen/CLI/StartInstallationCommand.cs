/*
 * Starts one installation found by its location and passes the optional start arguments through;
 * an unknown location or a failed start returns -1, success returns 0.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using ELREVIA.Installer.Services;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to start an Automation Platform installation.
    /// </summary>
    public sealed class StartInstallationCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;

        public StartInstallationCommand(IInstallationTarget installationTarget) : base("--startInstallation", Resources.StartInstallationSwitchDescription)
        {
            _installationTarget = installationTarget;

            AddOption(new AdditionalFolderOption { IsRequired = true });
            AddOption(new StartArgsOption());
            Handler = CommandHandler.Create<StartInstallationCommandParameters>(StartInstallationAsync);
        }

        public async Task<int> StartInstallationAsync(StartInstallationCommandParameters args)
        {
            // The console is passed to the lookup, and a null result ends the command with -1
            // before anything is started.
            var installation = Common.GetInstallation(_installationTarget, args.Location, args.Console);

            if (installation is null)
            {
                return -1;
            }

            bool result = await _installationTarget.Start(installation, startArgs: args.StartArgs);

            if (result == false)
            {
                return -1;
            }

            return 0;
        }
    }

    /// <summary>
    /// StartArgs stays null when the option is not given and is handed to Start unchanged.
    /// </summary>
    public sealed class StartInstallationCommandParameters
    {
        public string Location { get; set; }
        public string StartArgs { get; set; }
        public IConsole Console { get; set; }
    }
}
