using System.CommandLine;
using System.IO;


namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// The arguments of the get installation command
    /// </summary>
    public sealed class GetInstallationCommandParameters
    {
        /// <summary>
        /// The installation location
        /// </summary>
        public DirectoryInfo Location
        {
            // Bound from the location option as a directory, unlike the string location of the
            // add-on commands.
            get; set;
        }

        /// <summary>
        /// An optional output file
        /// </summary>
        public FileInfo OutputFile
        {
            get; set;
        }

        /// <summary>
        /// Access to the console input and output
        /// </summary>
        public IConsole Console
        {
            // Supplied by the command-line binder for the current invocation.
            get; set;
        }
    }
}
