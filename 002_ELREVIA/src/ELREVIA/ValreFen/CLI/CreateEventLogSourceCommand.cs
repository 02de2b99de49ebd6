/*
 * Registers a "--createEventLogSource" command that ensures an event-log source named "AP
 * Installer" exists under the Application log. The handler refuses to run without elevated rights
 * and creates the source only when the shell service reports it missing. Every outcome maps to an
 * exit code: 0 when the source already existed or was created, and -1 for missing elevation, a
 * thrown exception or a false creation result.
 */
namespace ELREVIA.ValreFen.CLI
{
    using System;
    using System.CommandLine;
    using System.CommandLine.Invocation;
    using System.CommandLine.IO;

    using ELREVIA.Installer.Services;

    /// <summary>
    /// Encapsulates the functionality for ap --createEventLogSource.
    /// </summary>
    public class CreateEventLogSourceCommand : Command
    {
        private readonly IShellService _shellService;

        public CreateEventLogSourceCommand(IShellService shellService) : 
            base("--createEventLogSource", global::ValreFen.CLI.Resources.CreateEventLogSourceDescription)
        {
            _shellService = shellService;

            Handler = CommandHandler.Create<IConsole>(CreateEventLogSource);
        }

        private int CreateEventLogSource(IConsole console)
        {
            // The elevation check comes first, so no event-log call is attempted without rights.
            if (!_shellService.IsElevated())
            {
                console.Error.Write(global::ValreFen.CLI.Resources.Error_CommandNeedsElevatedRights);
                return -1;
            }

            // Starts as true so that an already existing source counts as success.
            var result = true;
            var logSource = "AP Installer";

            try
            {
                if (false == _shellService.EventLogSourceExists(logSource))
                {
                    result = _shellService.EventLogCreateEventSource(logSource, "Application");
                }
            }
            catch (Exception e)
            {
                // The message, the exception text and the stack trace all go to the error stream,
                // and a null stack trace prints as an empty string.
                console.Error.WriteLine(string.Format(global::ValreFen.CLI.Resources.CouldNotCreateEventSource_0, logSource));
                console.Error.WriteLine(e.Message);
                console.Error.Write(e.StackTrace ?? "");
                return -1;
            }

            if (!result)
            {
                return -1;
            }

            return 0;
        }
    }
}
