/*
 * Navigation contract that also inherits IHostedService, so it carries the hosting library's
 * StartAsync and StopAsync. Configure maps a string key to an element type. NavigateTo, GoBack and
 * RefreshAsync act on pages. Windows and dialogs are opened and closed by key, and ShowDialogAsync
 * returns a nullable bool.
 */
using ELREVIA.Installer.WPF.ViewModels.Dialog;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.Services
{
    public interface INavigator : IHostedService
    {
        public string CurrentPageKey { get; }


        void Configure(string key, System.Type elementType);

        void GoBack();

        Task GoBackAsync();

        void NavigateTo(string pageKey, object parameter = null);

        Task RefreshAsync();

        Task ShowWindowAsync(string windowKey, object parameter = null);

        Task<bool?> ShowDialogAsync(string windowKey, string title, object parameter = null);

        void CloseDialog(string windowKey, bool? result);

        void CloseDialog(string windowKey, bool? result, bool closeOnlyActive);

        void SwitchToRunningInstance();

        void RefreshInstallations();

        Task ShowAndWaitForWindowAsync(string windowKey, object parameter = null);

    }
}
