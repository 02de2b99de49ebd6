using System.CommandLine;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Option to export local packages when uninstalling an addon.
    /// </summary>
    public sealed class ExportOption : Option<bool>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ExportOption() : base("--export", Resources.ExportOptionDescription)
        {
        }
    }
}
