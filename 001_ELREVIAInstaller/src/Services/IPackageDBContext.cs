/*
 * Declares read access to an installation's package database; the interface is disposable, so
 * whoever holds an instance disposes it when done. Most lookups name an add-on by its local key
 * within the given installation, and the lookups that need package content also take a local
 * package handler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using Deployment.Repository.Package.Metadata;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Reads the package database of an installation.
    /// </summary>
    public interface IPackageDBContext : IDisposable
    {
        AddOn[] GetAddOns(Installation installation);

        bool GetTagsAndLmv(Installation installation, ILocalPackageHandler localPackageHandler);

        Task<string> GetLicenseAgreement(Installation installation, long localKey, ILocalPackageHandler localPackageHandler);

        string GetLogfile(Installation installation, long localKey);

        Task<CertificateInformation> GetCertificateInformation(Installation installation, Guid id, Version version, long localKey, ILocalPackageHandler localPackageHandler);

        PackageReference[] GetReferencedAddOns(Installation installation, long localKey);

        /// <summary>
        /// Each pair carries a referencing add-on together with a flag.
        /// </summary>
        KeyValuePair<PackageInfo, bool>[] GetReferencingAddOns(Installation installation, Guid id, string id2);

        string GetFileStorageLocation(IInstallationInfo info, long localKey);
    }
}
