using System.CommandLine;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Version of the addOn option.
    /// </summary>
    public class AddOnVersionOption : Option<string>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AddOnVersionOption() : base("--version", Resources.AddOnVersionOptionDescription)
        {
        }
    }
}
