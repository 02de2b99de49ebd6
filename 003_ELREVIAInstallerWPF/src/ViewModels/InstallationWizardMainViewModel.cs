/*
 * Runs an installation wizard by keeping three page view models and exposing one of them as the
 * current Content. ActivateAsync picks the first page from the type of its parameter.
 * SwitchContent maps a string key to a page, shows it and activates it with a parameter. Standby
 * passes on to all three pages.
 */
using System.Threading.Tasks;
using ELREVIA.Installer.WPF.Interfaces;
using ELREVIA.Installer.WPF.Services;

namespace ELREVIA.Installer.WPF.ViewModels
{
    public sealed class InstallationWizardMainViewModel : ViewModelBase, IInstallationWizardMainViewModel, IActivatable
    {
        private readonly AbstractInstallationProgressViewModel _installationProgressViewModel;
        private readonly AbstractInstallationCompletedViewModel _installationCompletedViewModel;
        private readonly AbstractInstallationMetadataViewModel _installationMetadataViewModel;
        private ViewModelBase _content;

        public ViewModelBase Content
        {
            get => _content;
            private set => SetProperty(ref _content, value);
        }

        public InstallationWizardMainViewModel(AbstractInstallationProgressViewModel installationProgressViewModel, AbstractInstallationCompletedViewModel installationCompletedViewModel, AbstractInstallationMetadataViewModel installationMetadataViewModel)
        {
            _installationProgressViewModel = installationProgressViewModel;
            // Each page gets a reference back to this instance before any activation, so a page
            // holding MainModel can reach SwitchContent.
            _installationProgressViewModel.MainModel = this;
            _installationCompletedViewModel = installationCompletedViewModel;
            _installationCompletedViewModel.MainModel = this;
            _installationMetadataViewModel = installationMetadataViewModel;
            _installationMetadataViewModel.MainModel = this;
        }

        public Task ActivateAsync(object parameter)
        {
            switch (parameter)
            {
                case MetadataOverviewParameter _:
                    SwitchContent("installation-wizard-metadata", parameter);
                    break;
                // Any other parameter, null included, shows the completed page with the
                // UnknownParameter resource instead of the given value.
                default:
                    SwitchContent("installation-wizard-succeded", Resources.UnknownParameter);
                    break;
            }
            return Task.CompletedTask;
        }

        public void SwitchContent(string pageKey, object parameter)
        {
            // Keys must match exactly, including the spelling "succeded"; an unknown key leaves
            // Content as it was and activates nothing.
            switch (pageKey)
            {
                case "installation-progress":
                    Content = _installationProgressViewModel;
                    // Content is set before activation, and the returned task is not awaited, so
                    // SwitchContent can return before the page finishes activating.
                    _installationProgressViewModel.ActivateAsync(parameter);
                    break;
                case "installation-wizard-succeded":
                    Content = _installationCompletedViewModel;
                    _installationCompletedViewModel.ActivateAsync(parameter);
                    break;
                case "installation-wizard-metadata":
                    Content = _installationMetadataViewModel;
                    _installationMetadataViewModel.ActivateAsync(parameter);
                    break;
            }
        }

        /// <summary>
        /// Every page is put on standby, whichever one is currently shown.
        /// </summary>
        public void Standby()
        {
            _installationMetadataViewModel.Standby();
            _installationProgressViewModel.Standby();
            _installationCompletedViewModel.Standby();
        }
    }
}
