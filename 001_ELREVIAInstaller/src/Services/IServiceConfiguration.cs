using System;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Interface for providing information about the runtime status of ELREVIA Gateway and ELREVIA Control
    /// </summary>
    public interface IServiceConfiguration
    {
        /// <summary>
        /// Get the configuration of the default-installation for the gateway
        /// </summary>
        Installation GetDefaultGateway();

        /// <summary>
        /// Get the configuration of the default-installation for the control runtime
        /// </summary>
        Installation GetDefaultControl();

        /// <summary>
        /// Set the default gateway to the installation with the given id
        /// </summary>
        /// <param name="id">The id of installation containing the gateway to set as default</param>
        bool SetDefaultGateway(Guid id);

        /// <summary>
        /// Set the default control-runtime to the installation with the given id
        /// </summary>
        /// <param name="id">The id of installation containing the control-runtime to set as default</param>
        bool SetDefaultControl(Guid id);
    }
}
