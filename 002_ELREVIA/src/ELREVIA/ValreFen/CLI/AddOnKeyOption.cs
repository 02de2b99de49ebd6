using System.CommandLine;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Name of the addOn option.
    /// </summary>
    public sealed class AddOnKeyOption : Option<string>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AddOnKeyOption() : base("--id", Resources.AddOnIdOptionDescription)
        {
        }
    }
}
