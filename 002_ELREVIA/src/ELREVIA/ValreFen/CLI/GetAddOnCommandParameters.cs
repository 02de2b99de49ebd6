using System.IO;
using System.CommandLine;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// Arguments to get an add on
    /// </summary>
    public sealed class GetAddOnCommandParameters
    {
        /// <summary>
        /// The installation location
        /// </summary>
        public string Location
        {
            get; set;
        }

        /// <summary>
        /// The add on id
        /// </summary>
        public string Id
        {
            get; set;
        }
        
        /// <summary>
        /// Where to put the output (console input if null)
        /// </summary>
        public FileInfo OutputFile
        {
            // When this is null the output is meant to go to the console rather than a file.
            get; set;
        }

        /// <summary>
        /// The access to the console input and output
        /// </summary>
        public IConsole Console
        {
            // Supplied by the command-line binder, not by an option.
            get; set;
        }
    }
}
