/*
 * Async package downloads, either for a whole installation or for one add-on on a given channel;
 * each returns a bool.
 */
using ELREVIA.Installer.Models;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services;

public interface IPackageUtilsService
{
    /// <summary>
    /// The token and progress parameters are optional; default(CancellationToken) can never be
    /// cancelled, and progress then is null.
    /// </summary>
    Task<bool> DownloadPackages(Installation installation,
                             CancellationToken cancellationToken = default,
                             ObservableTask progress = null);

    Task<bool> DownloadPackage(AddOn addOn,
                            string channel,
                            CancellationToken cancellationToken = default,
                            ObservableTask progress = null);
}
