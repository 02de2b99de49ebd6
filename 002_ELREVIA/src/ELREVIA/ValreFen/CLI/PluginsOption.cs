/*
 * Defines the string --plugins option, with help text read from the localized Resources class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class PluginsOption : System.CommandLine.Option<string>
    {
        public PluginsOption()
            : base(alias: "--plugins", description: Resources.PluginsOptionDescription)
        {
        }
    }
}
