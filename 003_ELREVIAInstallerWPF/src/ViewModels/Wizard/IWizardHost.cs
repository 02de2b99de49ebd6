/*
 * Host side of a wizard. Pages can navigate forward or backward and enable or disable the Next
 * button. They can also disable Cancel and Back, set button text, add or remove pages wrapped as
 * IControlWrapper, abort asynchronously, and close.
 */
using ELREVIA.Installer.WPF.Utils;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.ViewModels.Wizard
{
    public interface IWizardHost
    {
        Task Navigate(NavigationDirection direction);

        void EnableNext();

        void DisableNext();

        void DisableCancel();

        void DisableBack();

        Task Abort();

        void SetButtonText(string text);

        void AddPage(IControlWrapper control);

        void RemovePage(IControlWrapper control);

        void Close();
    }
}
