using System.CommandLine;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Option for the destination's folder.
    /// </summary>
    public sealed class DestinationFolderOption : Option<string>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DestinationFolderOption() : base("--destinationFolder", Resources.DestinationFolderOptionDescription)
        {
        }
    }
}
