/*
 * Defines a string option spelled --version, the same spelling as Constants.SetupVersionOption and
 * Constants.AddOnVersionOption.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class SetupVersionOption : System.CommandLine.Option<string>
    {
        public SetupVersionOption()
            : base(alias: "--version", description: Resources.SetupVersionOptionDescription)
        {
        }
    }
}
