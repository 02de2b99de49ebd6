/*
 * Declares reading and writing of installation configurations, add-on lists, installer plans and
 * workspace files by file path; one export writes to a stream instead.
 */
using System.Collections.Generic;
using System.IO;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Reads and writes installation configurations, add-on lists and installer plans.
    /// </summary>
    public interface IInstallationImportExport
    {
        void ExportInstallationConfiguration(Installation installation, Stream stream);

        /// <summary>
        /// Exports from a product id and an explicit add-on list rather than from an existing
        /// installation.
        /// </summary>
        void ExportInstallationConfiguration(IProductId productId, IEnumerable<PackageInfo> addOns, string filePath);

        void ExportInstallationConfiguration(Installation installation, string filePath);

        IEnumerable<PackageInfo> ImportAddOnConfiguration(string filePath);

        InstallationConfiguration ImportInstallationConfiguration(string filePath);

        void ExportInstallerPlan(InstallerPlan source, string filePath);

        InstallerPlan ImportInstallerPlan(string filePath);

        FbsWorkspaceFile ImportFbsWorkspaceFile(string filePath);
    }
}
