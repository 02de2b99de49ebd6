/*
 * Defines the optional --updateMode option, parsed into UpdateMode.Mode; its alias comes from
 * Constants.UpdateModeOption.
 */
using ValreFen.CLI;
using ELREVIA.Installer.Models;

namespace ELREVIA.ValreFen.CLI
{
    public class UpdateModeOption : System.CommandLine.Option<UpdateMode.Mode>
    {
        public UpdateModeOption()
            : base(alias: Constants.UpdateModeOption, description: Resources.UpdateModeDescription)
        {
            this.IsRequired = false;
        }
    }
}
