using System.CommandLine;
using System.CommandLine.Parsing;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Option to specify a channel (or multiple comma delimited channels) for addOns belonging to server.
    /// </summary>
    public class AddOnChannelOption : Option<string>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AddOnChannelOption() : base("--addOnChannel", Resources.AddOnChannelDescription)
        {
        }
    }
}
