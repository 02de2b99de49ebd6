using System.IO.Abstractions;
using ELREVIA.Installer;

namespace ELREVIA.ValreFen.CLI
{
    public static class FileSystemExtensions
    {
        /// <summary>
        /// Removes this run's temp folders and outdated ones of earlier runs.
        /// </summary>
        public static void ClearUsedDirectories(this IFileSystem fileSystem) => IOUtils.ClearUsedDirectories(fileSystem);
    }
}
