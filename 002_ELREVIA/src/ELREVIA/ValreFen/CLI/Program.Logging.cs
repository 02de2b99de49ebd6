using System;
using System.Runtime.Versioning;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;

namespace ELREVIA.ValreFen.CLI
{
    public static partial class Program
    {
        /// <summary>
        /// Logs go to the event log only, under the source that --createEventLogSource registers; the
        /// console stays free for command output. Without a Windows event log nothing is logged.
        /// </summary>
        private static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder logging)
        {
            logging.ClearProviders();
            logging.AddConfiguration(context.Configuration.GetSection("Logging"));

            if (OperatingSystem.IsWindows())
            {
                AddEventLog(logging);
            }
        }

        [SupportedOSPlatform("windows")]
        private static void AddEventLog(ILoggingBuilder logging) =>
            logging.AddEventLog(new EventLogSettings { SourceName = "AP Installer", LogName = "Application" });
    }
}
