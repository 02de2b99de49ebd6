using System;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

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
                logging.AddEventLog(settings =>
                {
                    settings.SourceName = "AP Installer";
                    settings.LogName = "Application";
                });
            }
        }
    }
}
