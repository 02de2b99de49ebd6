using System.CommandLine;
using System.IO;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Option for the channel as file.
    /// </summary>
    public sealed class ChannelFileOption : Option<FileInfo>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ChannelFileOption() : base("--channelFile", Resources.ChannelFileOptionDescription)
        {
            // The channel file is optional; whether it can be combined with --channel is checked
            // by the Common channel parsers.
            IsRequired = false;
        }
    }
}
