/*
 * Bundles a parse result with the console so both travel as one argument.
 */
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;

namespace ELREVIA.ValreFen.CLI
{
    public class CanCreateInstallationCommandParameters
    {
        public ParseResult Parse { get; set; }
        public IConsole Console { get; set; }
    }
}
