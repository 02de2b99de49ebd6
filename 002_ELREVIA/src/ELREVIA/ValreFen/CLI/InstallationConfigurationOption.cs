/*
 * Defines the --installationConfiguration option, whose value System.CommandLine parses into a
 * FileInfo; its help text comes from Resources.
 */
using ValreFen.CLI;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
    public class InstallationConfigurationOption : System.CommandLine.Option<FileInfo>
    {
        public InstallationConfigurationOption()
            : base(alias: "--installationConfiguration", description: Resources.InstallationConfigurationOptionDescription)
        {
        }
    }
}
