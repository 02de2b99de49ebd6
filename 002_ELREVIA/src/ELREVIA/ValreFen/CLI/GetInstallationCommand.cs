/*
 * Resolves the installation at the given location and writes its CLI form, built by
 * CliInstallation.ParseInstallation. The command returns -1 when the installation is missing or
 * the output file cannot be accessed.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to show the installation at a location (name, location, version, profile,
    /// customization).
    /// </summary>
    public sealed class GetInstallationCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;

        public GetInstallationCommand(IInstallationTarget installationTarget)
            : base(Constants.GetInstallationSwitch, Resources.GetInstallationSwitchDescription)
        {
            _installationTarget = installationTarget;

            Add(new AdditionalFolderOption { IsRequired = true });
            Add(new OutputFileOption());

            Handler = CommandHandler.Create<GetInstallationCommandParameters>(GetInstallationAsync);
        }

        public async Task<int> GetInstallationAsync(GetInstallationCommandParameters args)
        {
            // The location option is bound as a file system object, so its full path is passed on.
            // The null-conditional passes null when no location was bound.
            var installation = Common.GetInstallation(_installationTarget, args.Location?.FullName, args.Console);
            if (installation == null)
            {
                return -1;
            }

            try
            {
                await Common.WriteOutput(CliInstallation.ParseInstallation(installation), args.OutputFile, args.Console);
            }
            catch (UnauthorizedAccessException)
            {
                // Only access denial is reported; other exceptions from writing propagate.
                args.Console.Error.Write(Resources.OutputFileAccessDeniedError);
                return -1;
            }

            return 0;
        }
    }
}
