/*
 * Holds one add-on update discovery run's inputs: the channel inline or from a file, output file,
 * optional update mode, console and force flag.
 */
using System.IO;
using System.CommandLine;
using ELREVIA.Installer.Models;

namespace ELREVIA.ValreFen.CLI
{
	public class DiscoverAddOnUpdatesCommandParameters
	{
		public string Location { get; set; }
		public string Channel { get; set; }
		public FileInfo ChannelFile { get; set; }
		public FileInfo OutputFile { get; set; }
		public UpdateMode.Mode? UpdateMode { get; set; }
		public IConsole Console { get; set; }
		public bool Force { get; set; }
	}
}
