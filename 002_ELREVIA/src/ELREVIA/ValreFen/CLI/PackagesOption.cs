/*
 * Defines the optional string --packages option; help text comes from Resources, and the class can
 * be subclassed.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public class PackagesOption : System.CommandLine.Option<string>
    {
        public PackagesOption()
            : base(alias: "--packages", description: Resources.PackagesOptionDescription)
        {
            this.IsRequired = false;
        }
    }
}
