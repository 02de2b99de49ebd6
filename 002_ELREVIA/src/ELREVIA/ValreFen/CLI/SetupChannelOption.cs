/*
 * Defines the string --setupChannel option with help text from Resources; the class can be
 * subclassed.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public class SetupChannelOption : System.CommandLine.Option<string>
    {
        public SetupChannelOption()
            : base(alias: "--setupChannel", description: Resources.SetupChannelDescription)
        {
        }
    }
}
