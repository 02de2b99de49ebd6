/*
 * Defines the --outputfile option, parsed into a FileInfo; it is explicitly marked optional, so
 * commands accept input without it.
 */
using ValreFen.CLI;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class OutputFileOption : System.CommandLine.Option<FileInfo>
    {
        public OutputFileOption()
            : base(alias: "--outputfile", description: Resources.OutputFileOptionDescription)
        {
            this.IsRequired = false;
        }
    }
}
