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
        Task<bool> ObservePackageManagerProcess(Process process, IProgress<IPackageInstallProgress> progress, string progressFile, string cancelFile, bool silent, CancellationToken cancellationToken);
    }
}
