/*
 * Defines the string keys by which pages, windows and dialogs are requested from the navigator,
 * plus a shared command that closes a dialog. The keys carry no behaviour of their own: a key only
 * works once it has been paired with an element type through the navigator's Configure method. The
 * Perspectives constants are internal and sit apart from the page keys.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace ELREVIA.Installer.WPF.Services
{
    /// <summary>
    /// Holds the names of the single control elements that can be navigated to.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class Navigation
    {
        /// <summary>
        /// Constants for perspectives
        /// </summary>
        internal static class Perspectives
        {
            public const string Installed = @"installed";
            public const string Browse = @"browse";
            public const string Updates = @"updates";
        }

        public const string MainWindow = "win-main";
        public const string Installations = "installations";
        public const string InstallationDetail = "installation-detail";
        public const string Settings = "settings";
        public const string RegisterSandbox = "register-sandbox";
        public const string CreateSandbox = "create-sandbox";
        public const string ChoiceDialog = "choice-dialog";
        public const string ConfirmationDialog = "confirmation-dialog";
        public const string MultipleInstallationsPackageMissingList = "multipleinstallation-packagelist";
        public const string InstallationWizardMain = "installation-wizard-main";
        public const string InstallationProgress = "installation-progress";
        public const string InstallationWizardCompleted = "installation-wizard-succeded";
        public const string InstallationWizardMetaData = "installation-wizard-metadata";
        public const string InstallationWizardProfileSelection = "installation-wizard-profile-selection";
        public const string About = "about";
        public const string SelectInstallation = "select-installation";
        public const string RunInstallerPlan = "run-installer-plan";
        public const string MessageBox = "message-box";
        public const string SelectProject = "select-project";
        public const string Credits = "credits";
        public const string TerminateProcess = "terminate-process";
        public const string InstallationEditor = "installation-editor";
        public const string ExecutableInformation = "executable-information";
        public const string NotificationLog = "notification-log";
        public const string Wizard = "wizard";
        public const string SelfUpdate = "self-update";
        public const string PackageInformation = "package-information";
        public const string AddOnSelection = "addon-selection";
        public const string ModalMessage = "modal-message";
        public const string InstallationComparison = "installation-compare";

        /// <summary>
        /// Resolves the registered INavigator on every execution rather than holding one, and
        /// passes a null window key with the command parameter as the dialog result. In
        /// NavigatorService a null key means the active window is closed with that result unless it
        /// is the main window.
        /// </summary>
        public static ICommand CloseDialogCommand { get; } = new RelayCommand<bool?>(result => AppServices.ServiceProvider.GetRequiredService<INavigator>().CloseDialog(null, result));
    }
}
