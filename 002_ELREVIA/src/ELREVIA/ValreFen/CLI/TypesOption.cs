/*
 * Defines the string --types option, with help text from the localized Resources class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class TypesOption : System.CommandLine.Option<string>
    {
        public TypesOption()
            : base(alias: "--types", description: Resources.TypesOptionDescription)
        {
        }
    }
}
