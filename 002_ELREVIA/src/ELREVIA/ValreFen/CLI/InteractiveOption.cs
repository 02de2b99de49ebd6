/*
 * Defines the boolean --interactive option; its help text comes from the localized Resources
 * class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class InteractiveOption : System.CommandLine.Option<bool>
    {
        public InteractiveOption()
            : base(alias: "--interactive", description: Resources.InteractiveOptionDescription)
        {
        }
    }
}
