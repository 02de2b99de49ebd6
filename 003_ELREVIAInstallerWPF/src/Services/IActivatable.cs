/*
 * Pairs an async activation that takes an untyped parameter with a synchronous Standby call.
 */
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services;

public interface IActivatable
{
    Task ActivateAsync(object parameter);

    void Standby();
}
