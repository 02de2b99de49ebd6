/*
 * Declares how callers drive a package manager for an installation: install, uninstall, check
 * whether it is running, migrate to an additional folder and query signature verifications.
 * PackageManagerFeature names operations that callers can test with Supports before calling the
 * matching member. Most members are asynchronous and return a bool result. Progress goes through
 * IProgress and stopping goes through CancellationToken. Some members accept IInstallationInfo,
 * while others need the concrete Installation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TorlaRix.PackageEngine;
using ELREVIA.Installer.Models;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// None is the default (zero) value. The other values match member names of
    /// IPackageManagerService.
    /// </summary>
    public enum PackageManagerFeature
    {
        None,
        Install,
        InstallPackages,
        GetSignatureVerifications,
        UninstallAll
    }

    public interface IPackageManagerService
    {
        /// <summary>
        /// Callers can check, per installation, whether one operation is available before they
        /// invoke it.
        /// </summary>
        bool Supports(IInstallationInfo installation, PackageManagerFeature feature);

        /// <summary>
        ///     Prüft, ob eine Instanz des Paketmanagers läuft
        /// </summary>
        /// <param name="fileNames">
        ///     Die Namen der ausführbaren Dateien und die PIDs, die die Prozesse ausführen
        /// </param>
        bool IsRunning(Installation installation, out Tuple<string, int>[] fileNames);

        Task<bool> InstallPackage(Installation installation, IEnumerable<string> targetProfiles, string path, bool silent, CertificateInformation certificate,
            IProgress<IPackageInstallProgress> progress, string userEnvironmentVariablesFile, CancellationToken cancellationToken);

        /// <summary>
        /// Every parameter after the packages is optional, so a call can pass only the installation
        /// and the package list.
        /// </summary>
        Task<bool> InstallPackages(IInstallationInfo installation, IEnumerable<PackageInfo> packages, IEnumerable<string> profiles = null, bool silent = false,
            IProgress<IPackageInstallProgress> progress = null, string userEnvironmentVariablePath = null, CancellationToken cancellationToken = default);

        Task<bool> UninstallPackage(Installation installation, ArtifactId<PackageKey, SemanticVersion> packageId, bool silent);

        Task<bool> MigrateToAdditionalFolder(Installation installation);

        Task<bool> MigrateToAdditionalFolder(Installation installation, string installationName);

        Task<AcceptedPackageSignature[]> GetSignatureVerifications(IInstallationInfo installation, IEnumerable<PackageSignatureData> signatures);

        Task<bool> UninstallPackages(Installation installation, IEnumerable<ArtifactId<PackageKey, SemanticVersion>> packages, bool silent, 
            IProgress<IPackageUninstallProgress> progress);

        /// <summary>
        /// The package manager version comes from an asynchronous delegate, so the implementation
        /// decides whether and when to ask for it and which bool to pass. The caller supplies the
        /// messages list.
        /// </summary>
        Task<bool> CanPackagesBeInstalled(Installation installation, List<PackageInfo> packages, List<string> messages, 
            Func<bool, Task<SemanticVersion>> getAvailablePackageManagerVersion, bool silent = true, CancellationToken cancellationToken = default);

        Task<bool> UninstallAll(Installation installation, bool silent);
    }
}
