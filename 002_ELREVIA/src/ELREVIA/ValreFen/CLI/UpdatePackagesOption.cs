/*
 * Defines the optional boolean --updatePackages option; giving the flag alone means true, and help
 * text comes from Resources.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public class UpdatePackagesOption : System.CommandLine.Option<bool>
    {
        public UpdatePackagesOption()
            : base(alias: "--updatePackages", description: Resources.UpdatePackagesDescription)
        {
            this.IsRequired = false;
        }
    }
}
