using System.CommandLine;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Option to specify a channel.
    /// </summary>
    public sealed class ChannelOption : Option<string>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ChannelOption() : base("--channel", Resources.ChannelOptionDescription)
        {
            // The channel is optional; when it is absent, ParseChannel falls back to the file or
            // to an empty string.
            IsRequired = false;
        }
    }
}
