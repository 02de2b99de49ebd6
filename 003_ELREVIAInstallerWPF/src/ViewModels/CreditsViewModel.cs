/*
 * Backs a credits view that lists attribution entries as text and link pairs and opens a chosen
 * link through the shell service; activation and standby do nothing.
 */
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Services;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public class CreditsViewModel : ViewModelBase, IActivatable
    {
        private readonly IShellService _shellService;

        /// <summary>
        /// A new command is built on each read of this property, and its string parameter is the
        /// link to open.
        /// </summary>
        public ICommand OpenLinkCommand => new RelayCommand<string>(OpenLink);

        public List<KeyValuePair<string, string>> Contributors { get; } = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("This product includes software inspired by vbAccelerator.", "http://www.vbaccelerator.com/home/index.html")
        };

        public CreditsViewModel(IShellService shellService)
        {
            _shellService = shellService;
        }

        public Task ActivateAsync(object parameter)
        {
            return Task.CompletedTask;
        }

        public void Standby()
        {
        }

        /// <summary>
        /// UseShellExecute makes the operating system open the link with its default handler, for
        /// example a browser for a web address; actually starting the process is left to the shell
        /// service.
        /// </summary>
        private void OpenLink(string link)
        {
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo(link)
                {
                    UseShellExecute = true
                }
            };

            _shellService.RunProcess(proc);
        }
    }
}
