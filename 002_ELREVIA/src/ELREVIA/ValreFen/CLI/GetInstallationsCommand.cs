/*
 * Converts every local installation to its CLI form and writes the list as one output. The command
 * returns -1 only when the output file cannot be accessed.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to list all local installations, each as in --getInstallation.
    /// </summary>
    public sealed class GetInstallationsCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;

        public GetInstallationsCommand(IInstallationTarget installationTarget)
            : base(Constants.GetInstallationsSwitch, Resources.GetInstallationsSwitchDescription)
        {
            _installationTarget = installationTarget;

            Add(new OutputFileOption());

            // The handler's parameters are bound by name, so outputFile must match the output
            // option and console receives the injected IConsole.
            Handler = CommandHandler.Create<FileInfo, IConsole>(GetInstallationsAsync);
        }

        public async Task<int> GetInstallationsAsync(FileInfo outputFile, IConsole console)
        {
            // With no local installations an empty list is written.
            var installations = _installationTarget.GetLocalInstallations().Select(CliInstallation.ParseInstallation).ToList();

            try
            {
                await Common.WriteOutput(installations, outputFile, console);
            }
            catch (UnauthorizedAccessException)
            {
                console.Error.Write(Resources.OutputFileAccessDeniedError);
                return -1;
            }

            return 0;
        }
    }
}
