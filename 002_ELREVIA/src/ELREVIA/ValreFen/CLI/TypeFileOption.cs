/*
 * Defines the --typeFile option, whose value is parsed into a FileInfo; its help text comes from
 * the localized Resources class.
 */
using ValreFen.CLI;
using System.IO;

namespace ELREVIA.ValreFen.CLI
{
    /// <summary>
    /// "typeFile" option.
    /// </summary>
    public sealed class TypeFileOption : System.CommandLine.Option<FileInfo>
    {
        public TypeFileOption()
            : base(alias: "--typeFile", description: Resources.TypeFileOptionDescription)
        {
        }
    }
}
