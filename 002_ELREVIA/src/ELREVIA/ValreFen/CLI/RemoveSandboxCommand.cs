/*
 * Removes a sandbox directory from the stored settings inside one UpdateSettings call, whose
 * callback returns true only when it changed the settings.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using ELREVIA.Installer;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Command to remove a sandbox.
    /// </summary>
    public class RemoveSandboxCommand : Command
    {
        private readonly ISettingsProvider _settingsProvider;

        public RemoveSandboxCommand(ISettingsProvider settingsProvider) : base("--removeSandbox", Resources.RemoveSandboxDescription)
        {
            _settingsProvider = settingsProvider;
            AddOption(new TargetDirectoryOption { IsRequired = true });
            Handler = CommandHandler.Create<string, IConsole>(RemoveSandbox);
        }

        private int RemoveSandbox(string targetDirectory, IConsole console)
        {
            _settingsProvider.UpdateSettings((settings) =>
            {
                // An exact case-insensitive match is removed from the sandbox list. A directory
                // lying under some listed sandbox is instead recorded as excluded, and any other
                // path changes nothing.
                var matchingSandbox = settings.Sandboxes.FirstOrDefault((x) => x.Equals(targetDirectory, StringComparison.CurrentCultureIgnoreCase));

                if (matchingSandbox != null)
                {
                    settings.Sandboxes.Remove(matchingSandbox);
                    return true;
                }
                // The sandbox may be a subdirectory of another sandbox, add it to the excluded sandboxes
                else if (settings.Sandboxes.Any((x) => IOUtils.IsSubDirOrFile(x, targetDirectory)))
                {
                    // Add subfolder to excluded sandboxes
                    settings.ExcludedSandboxes.Add(targetDirectory);
                    return true;
                }

                return false;

            });

            // The command returns 0 whether or not any sandbox matched.
            return 0;
        }
    }
}
