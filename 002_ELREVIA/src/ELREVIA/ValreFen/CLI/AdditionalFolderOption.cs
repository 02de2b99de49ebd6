using System.CommandLine;
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Option for additionalFolder.
    /// </summary>
    public sealed class AdditionalFolderOption : Option<string?>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public AdditionalFolderOption() : base("--location", Resources.AdditionalFolderOptionDescription)
        {
        }
    }
}
