/*
 * Holds plain settable properties: search criteria and channel, each as a string or as a file,
 * plus an output file, a completeness flag and a System.CommandLine console.
 */
using System.CommandLine;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
    public sealed class DiscoverAddOnsCommandParameters
    {
        public string SearchCriteria { get; set; }
        public FileInfo SearchCriteriaFile { get; set; }
        public string Channel { get; set; }
        public FileInfo ChannelFile { get; set; }
        public FileInfo OutputFile { get; set; }
        public bool Complete { get; set; }
        public IConsole Console { get; set; }
    }
}
