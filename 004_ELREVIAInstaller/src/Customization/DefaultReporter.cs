/*
 * Forwards reported errors to the injected logger. Each error is logged as a single entry: a
 * header line naming the section, followed by the message.
 */
using Microsoft.Extensions.Logging;
using System.Text;

namespace ELREVIA.Installer.Customization
{
    public class DefaultReporter : IReporter
    {
        private readonly ILogger<DefaultReporter> _logger;

        public DefaultReporter(ILogger<DefaultReporter> logger)
        {
            _logger = logger;
        }

        public void OnError(string section, string message)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"Error from section '{section}':");
            builder.Append(message);
            _logger.LogError(builder.ToString());
        }
    }    
}
