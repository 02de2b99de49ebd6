/*
 * Carries the values bound from the discover-setups command's options: channel, search criteria,
 * output target, console and the complete-mode flag.
 */
using System.CommandLine;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
	public sealed class DiscoverSetupsCommandParameters
	{
		public string Channel { get; set; }
		public FileInfo ChannelFile { get; set; }
		public FileInfo OutputFile { get; set; }
		public IConsole Console { get; set; }
		public string SearchCriteria { get; set; }
		public FileInfo SearchCriteriaFile { get; set; }
		public bool Complete { get; set; }
	}
}
