/*
 * Defines the string --folder option; each caller passes its own help text, and the class can be
 * subclassed.
 */
namespace ELREVIA.ValreFen.CLI
{
    public class InFolderOption : System.CommandLine.Option<string>
    {
        public InFolderOption(string description)
            : base(alias: "--folder", description: description)
        {
        }
    }
}
