using Deployment.Repository.Package;

namespace ELREVIA.Installer.WPF.Messages
{
    /// <summary>
    /// Sent when a package (from a repository or from a file) has been installed into an installation.
    /// </summary>
    public sealed class PackageInstalledMessage
    {
        public string InstallationPath { get; init; }

        public PackageId PackageId { get; init; }

        public string PackageFile { get; init; }
    }
}
