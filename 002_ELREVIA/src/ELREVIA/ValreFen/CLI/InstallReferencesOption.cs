/*
 * Defines the boolean --installReferences option; giving the flag alone means true, and help text
 * comes from Resources.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class InstallReferencesOption : System.CommandLine.Option<bool>
    {
        public InstallReferencesOption()
            : base(alias: "--installReferences", description: Resources.InstallReferencesOptionDescription)
        {
        }
    }
}
