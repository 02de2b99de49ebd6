/*
 * Registers an "--addSandbox" command that requires a target directory and, when invoked, records
 * that directory in the persisted settings through the settings provider's update callback.
 * Matching is case-insensitive throughout. A directory already listed is left untouched. A newly
 * added one is also dropped from the excluded list, so it never ends up both included and
 * excluded.
 */
namespace ELREVIA.ValreFen.CLI
{
    using System;
    using System.CommandLine;
    using System.CommandLine.Invocation;
    using System.Linq;

    using ELREVIA.Installer.Services;

    /// <summary>
    /// Encapsulates the functionality for ap --addSandbox.
    /// </summary>
    public class AddSandboxCommand : Command
    {
        private readonly ISettingsProvider _settingsProvider;

        public AddSandboxCommand(ISettingsProvider settingsProvider) : 
            base("--addSandbox", global::ValreFen.CLI.Resources.AddSandboxDescription)
        {
            _settingsProvider = settingsProvider;

            // IsRequired makes the parser reject an invocation without this option before the
            // handler ever runs.
            AddOption(new TargetDirectoryOption() { IsRequired = true });

            // CommandHandler.Create binds handler parameters by name, so the targetDirectory
            // parameter has to match the option's name.
            Handler = CommandHandler.Create<string, IConsole>(AddSandbox);
        }

        private int AddSandbox(string targetDirectory, IConsole console)
        {
            _settingsProvider.UpdateSettings(settings =>
            {
                // An existing entry is detected without regard to case, and the callback returns
                // false without editing anything.
                if (settings.Sandboxes.Any(x => x.Equals(targetDirectory, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return false;
                }
                
                settings.Sandboxes.Add(targetDirectory);

                var excluded = settings.ExcludedSandboxes
                    .FirstOrDefault(x => x.Equals(targetDirectory, StringComparison.InvariantCultureIgnoreCase));

                if (excluded != null)
                {
                    settings.ExcludedSandboxes.Remove(excluded);
                }

                return true;
            }, null);

            // The exit code is 0 whether the directory was newly added or was already present.
            return 0;
        }
    }
}
