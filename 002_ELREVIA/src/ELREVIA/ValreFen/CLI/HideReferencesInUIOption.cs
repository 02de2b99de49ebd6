/*
 * Defines the boolean --hideReferencesInUI option; its help text comes from the localized
 * Resources class.
 */
using ValreFen.CLI;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class HideReferencesInUIOption : System.CommandLine.Option<bool>
    {
        public HideReferencesInUIOption()
            : base(alias: "--hideReferencesInUI", description: Resources.HideReferencesInUIDescription)
        {
        }
    }
}
