/*
 * Defines the boolean --hideInUI option, with its help text taken from the localized Resources
 * class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class HideInUIOption : System.CommandLine.Option<bool>
    {
        public HideInUIOption()
            : base(alias: "--hideInUI", description: Resources.HideInUIOptionDescription)
        {
        }
    }
}
