/*
 * Shows the product name, version, company and signing certificate of an executable passed in on
 * activation, and offers a command that opens the system certificate dialog for that certificate.
 * Activation with any other parameter leaves the previous values in place, and standby does
 * nothing.
 */
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.WPF.Services;
using ELREVIA.Installer.WPF.Utils;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public class ExecutableInformationDialogViewModel : ViewModelBase, IActivatable
    {
        private readonly IDispatcher _dispatcher;
        private string _productName;
        private string _version;
        private string _company;
        private X509Certificate _certificate;
        private bool _setupChecked;

        public string ProductName
        {
            get => _productName;
            set => SetProperty(ref _productName, value);
        }

        public string Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        public string Company
        {
            get => _company;
            set => SetProperty(ref _company, value);
        }

        public bool SetupChecked
        {
            get => _setupChecked;
            set => SetProperty(ref _setupChecked, value);
        }

        public X509Certificate Certificate
        {
            get => _certificate;
            set
            {
                SetProperty(ref _certificate, value);
                // The details command's availability depends on the certificate, so its CanExecute
                // is re-queried on every change.
                ShowCertificateDetailsCommand.NotifyCanExecuteChanged();
            }
        }

        public RelayCommand ShowCertificateDetailsCommand { get; }

        public ExecutableInformationDialogViewModel(IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            // The command stays disabled while the certificate is null.
            ShowCertificateDetailsCommand = new RelayCommand(ShowCertificateDetails, () => _certificate != null);
        }

        public Task ActivateAsync(object parameter)
        {
            // Only an IExecutableInformation parameter fills the fields; Certificate is assigned
            // through its setter so the command state updates with it.
            if (parameter is IExecutableInformation exe)
            {
                ProductName = exe.Name;
                Version = exe.Version;
                Company = exe.Company;
                Certificate = exe.Certificate;
            }
            return Task.CompletedTask;
        }

        public void Standby()
        {
        }

        private void ShowCertificateDetails()
        {
            // The stored certificate is wrapped in an X509Certificate2 because the certificate UI
            // only accepts that type.
            X509Certificate2UI.DisplayCertificate(new X509Certificate2(_certificate));
        }
    }
}
