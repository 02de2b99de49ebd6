/*
 * Defines the string --file option; each caller passes its own help text, and the class can be
 * subclassed.
 */
namespace ELREVIA.ValreFen.CLI
{
    public class InFileOption : System.CommandLine.Option<string>
    {
        public InFileOption(string description)
            : base(alias: "--file", description: description)
        {
        }
    }
}
