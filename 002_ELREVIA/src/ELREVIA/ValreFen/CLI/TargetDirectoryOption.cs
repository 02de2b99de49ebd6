/*
 * Defines the string --targetDirectory option with help text from Resources; the class can be
 * subclassed.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public class TargetDirectoryOption : System.CommandLine.Option<string>
    {
        public TargetDirectoryOption()
            : base(alias: "--targetDirectory", description: Resources.TargetDirectoryOptionDescription)
        {
        }
    }
}
