using System;
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer.Services
{
    public interface IRegistryService
    {
        /// <summary>
        /// Gets the version of the installer, used to check with updates of the engine
        /// </summary>
        /// <returns>The version id of the installer</returns>
        ArtifactId<SetupKey, SetupVersion> GetInstallerVersion();

        /// <summary>
        /// Registers the shell command to run at user logon under the given name.
        /// </summary>
        bool CreateAutostartEntry(string name, string shellCommand);

        /// <summary>
        /// Reads the executable path registered for a Windows service.
        /// </summary>
        string GetServiceImagePath(string serviceName);

        /// <summary>
        /// Gets the version id of the sandbox prerequisites that are mentioned in the registry
        /// </summary>
        /// <returns>Version id of the SandboxPrerequisites</returns>
        ArtifactId<SetupKey, SetupVersion> GetSandboxPrerequisites(Version version = null);

        /// <summary>
        /// Gateway setup id found in the registry, optionally for a given version.
        /// </summary>
        ArtifactId<SetupKey, SetupVersion> GetGateway(Version version = null);
    }
}
