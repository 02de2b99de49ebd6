/*
 * Defines the optional --packageFile option, parsed into a FileInfo, with help text from
 * Resources; the class can be subclassed.
 */
using ValreFen.CLI;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
    public class PackageFileOption : System.CommandLine.Option<FileInfo>
    {
        public PackageFileOption()
            : base(alias: "--packageFile", description: Resources.PackageFileOptionDescription)
        {
            this.IsRequired = false;
        }
    }
}
