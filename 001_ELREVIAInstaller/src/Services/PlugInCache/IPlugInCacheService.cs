/*
 * Handles the PlugInCache of each installation. Callers can read it asynchronously, create it
 * either as administrator or with privilege escalation, reset it, and release a semaphore.
 */
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using TorlaRix;

namespace ELREVIA.Installer.Services.PlugInCache
{
    public interface IPlugInCacheService
    {
        /// <summary>Get the information about the PLC plug-ins
        /// </summary>
        Task<TorlaRix.PlugInCache> GetPlugInCache(IInstallationInfo installationInfo);

        bool CreatePlugInCache(IInstallationInfo installationInfo, bool runAsAdmin);

        void Reset(IInstallationInfo installationInfo);
        
        void ReleaseSemaphore();
        
        Task<bool> CreatePlugInCacheWithPrivilegeEscalation(IInstallationInfo info);
    }
}
