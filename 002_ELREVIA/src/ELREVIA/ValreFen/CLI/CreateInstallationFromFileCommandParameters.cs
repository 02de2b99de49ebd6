/*
 * Holds the source file, destination folder, interactive and no-additional-folder switches, and
 * the console for creating an installation from a file.
 */
using System.CommandLine;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class CreateInstallationFromFileCommandParameters
    {
        public FileInfo SourceFile { get; set; }

        public DirectoryInfo DestinationFolder { get; set; }

        public bool Interactive { get; set; }

        public bool NoAdditionalFolder { get; set; }

        public IConsole Console { get; set; }
    }
}
