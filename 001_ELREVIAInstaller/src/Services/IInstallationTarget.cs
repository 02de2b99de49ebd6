/*
 * Declares the operations on installations on this machine: listing them, creating them from a
 * setup file, removing and starting them, and asking which services or HMI a given installation
 * supports. Most of these take an Installation object, which GetLocalInstallations supplies.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The local installations: lists, installs, uninstalls and starts them.
    /// </summary>
    public interface IInstallationTarget
    {
        Architecture GetArchitecture();

        /// <summary>
        /// Rescans all installation providers.
        /// </summary>
        IEnumerable<Installation> GetLocalInstallations(bool showWarning = false);

        bool GetTagsAndLmv(Installation installation);

        Installation GetApaddonTarget(string targetPath);

        /// <summary>
        /// The short overload leaves out the name and product id as optional values; the longer
        /// overload below sets every switch explicitly, such as skipping packages or installing
        /// services.
        /// </summary>
        Task<bool> InstallAsync(string setupPath, bool isModular, string destinationFolder, bool silent, string installationName = "", IProductId productId = null);

        Task<bool> InstallAsync(string setupPath, IProductId productId, bool isModular, string destinationFolder, string installationName, bool silent, bool noPackages, bool separateRepositories, bool installServices);

        /// <summary>
        /// The flag is handed to the provider as its silent flag.
        /// </summary>
        Task<bool> Uninstall(Installation installation, bool interaction = true);

        Task<bool> Start(Installation installation, string profile = null, string projectToOpen = null, string startArgs = null, string pidFile = null);

        bool CanSetControlService(Installation installation);

        bool CanSetGatewayService(Installation installation);

        bool CanStartHmi(Installation installation);

        Task<bool> StartHmi(Installation installation);

        /// <summary>
        /// Builds the argument string for a start from a profile, a project path and extra
        /// arguments, the same inputs Start takes.
        /// </summary>
        string CreateStartArguments(Installation installation, string profile, string projectPath, string startArgs);
    }
}
