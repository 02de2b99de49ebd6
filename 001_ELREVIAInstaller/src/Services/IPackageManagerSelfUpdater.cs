using System.Collections.Generic;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// Brings the package manager of installations up to the newest package manager package.
    /// </summary>
    public interface IPackageManagerSelfUpdater
    {
        IAsyncEnumerable<(Installation installation, Task<bool> whenFinished)> UpdatePackageManager(params Installation[] installations);
    }
}
