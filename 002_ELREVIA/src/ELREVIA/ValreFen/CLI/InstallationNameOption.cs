/*
 * Defines the string --installationName option with help text from Resources; its alias matches
 * Constants.InstallationNameOption.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class InstallationNameOption : System.CommandLine.Option<string>
    {
        public InstallationNameOption()
            : base(alias: "--installationName", description: Resources.InstallationNameOptionDescription)
        {
        }
    }
}
