/*
 * Resolves the installation at a location and selects an add-on by the parsed key. It writes that
 * add-on's data to the output. The command returns -1 when the installation is missing, no add-on
 * matches, or the output file cannot be accessed.
 */
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.Linq;
using System.Threading.Tasks;
using ELREVIA.Installer.Services;
using ValreFen.CLI;
using ValreFen.CLI.Data;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to show one add-on of an installation; with several installed versions the highest
    /// one is shown.
    /// </summary>
    public sealed class GetAddOnCommand : Command
    {
        private readonly IInstallationTarget _installationTarget;

        public GetAddOnCommand(IInstallationTarget installationTarget)
            : base(Constants.GetAddOnSwitch, Resources.GetAddOnSwitchDescription)
        {
            _installationTarget = installationTarget;

            Add(new AdditionalFolderOption { IsRequired = true });
            Add(new AddOnKeyOption { IsRequired = true });
            Add(new OutputFileOption());

            Handler = CommandHandler.Create<GetAddOnCommandParameters>(GetAddOnAsync);
        }

        public async Task<int> GetAddOnAsync(GetAddOnCommandParameters args)
        {
            var installation = Common.GetInstallation(_installationTarget, args.Location, args.Console);
            if (installation == null)
            {
                return -1;
            }

            // A key without Id2 matches on Id alone, as in --uninstallAddOn.
            var key = Common.ParsePackageKey(args.Id);
            // For installed versions 1.0 and 1.2 of the same key, descending order puts 1.2 first.
            // FirstOrDefault yields null when nothing matches.
            var addOn = installation.AddOns
                .Where(a => a.Package.Key.Id == key.Id && (key.Id2 is null || a.Package.Key.Id2 == key.Id2))
                .OrderByDescending(a => a.Package.Version)
                .FirstOrDefault();

            if (addOn == null)
            {
                // The message names the installation, not the requested add-on.
                args.Console.Error.Write(string.Format(Resources.AddOnNotInstalledError, installation.Info.Name));
                return -1;
            }

            try
            {
                await Common.WriteOutput(new AddOnData(addOn), args.OutputFile, args.Console);
            }
            catch (UnauthorizedAccessException)
            {
                // Only access denial is turned into a message; other write failures propagate.
                args.Console.Error.Write(Resources.OutputFileAccessDeniedError);
                return -1;
            }

            return 0;
        }
    }
}
