/*
 * Defines the --pluginFile option, whose value is parsed into a FileInfo; its help text comes from
 * the localized Resources class.
 */
using ValreFen.CLI;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// "plugin" option.
    /// </summary>
    public sealed class PluginFileOption : System.CommandLine.Option<FileInfo>
    {
        public PluginFileOption()
            : base(alias: "--pluginFile", description: Resources.PluginFileOptionDescription)
        {
        }
    }
}
