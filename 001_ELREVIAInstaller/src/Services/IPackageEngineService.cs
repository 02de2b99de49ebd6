using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TorlaRix.PackageEngine;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Follows a running package manager process through its progress file.
    /// </summary>
    public interface IPackageEngineService
    {
        /// <summary>
        /// Whether errors reported by the package manager are thrown instead of returned as false.
        /// </summary>
        bool Throw { get; set; }

        Task<bool> ObservePackageManagerProcess(Process process, IProgress<IPackageInstallProgress> progress, string progressFile, string cancelFile, bool silent, CancellationToken cancellationToken);
    }
}
