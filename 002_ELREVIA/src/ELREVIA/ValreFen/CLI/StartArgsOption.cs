/*
 * Defines the string --startArgs option; its help text comes from the localized Resources class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class StartArgsOption : System.CommandLine.Option<string>
    {
        public StartArgsOption()
            : base(alias: "--startArgs", description: Resources.StartArgsOptionDescription)
        {
        }
    }
}
