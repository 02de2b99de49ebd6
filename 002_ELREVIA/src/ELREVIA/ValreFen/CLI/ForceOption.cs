using System.CommandLine;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Option to uninstall a package even if other packages are depending on it.
    /// </summary>
    public class ForceOption : Option<bool>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ForceOption() : base("--force", Resources.ForceOptionDescription)
        {
        }
    }
}
