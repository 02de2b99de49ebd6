/*
 * Page side of a wizard. Execute receives a parameter, a cancellation token and the IWizardHost,
 * so the page can drive that host. Standby and ValidateAsync are async, and ValidateAsync returns
 * a bool.
 */
using ELREVIA.Installer.WPF.Utils;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.ViewModels.Wizard
{
    public interface IWizardPage
    {
        Task Execute(object parameter,
                     CancellationToken cancellationToken,
                     IWizardHost host);

        Task Standby();

        Task<bool> ValidateAsync();
    }
}
