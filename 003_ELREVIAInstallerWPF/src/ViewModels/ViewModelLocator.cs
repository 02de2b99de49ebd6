/*
 * Exposes each view model as a read-only property that resolves it from an IServiceProvider, so
 * XAML can bind to locator properties instead of constructing view models itself. The provider
 * comes either from the constructor argument or, for the parameterless constructor, from
 * AppServices.ServiceProvider. Nothing is cached: every property read calls GetRequiredService
 * again, so whether a binding gets a shared or a fresh instance depends only on how that type was
 * registered. An unregistered type makes the property read throw rather than return null.
 */
using System.Diagnostics.CodeAnalysis;
using ELREVIA.Installer.WPF.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using AddOnSelectionViewModel = ELREVIA.Installer.WPF.ViewModels.NewInstallation.AddOnSelectionViewModel;
using CreateSandboxDownloadPrerequisitesViewModel = ELREVIA.Installer.WPF.ViewModels.Sandbox.CreateSandboxFromInstallation.CreateSandboxDownloadPrerequisitesViewModel;
using CreateSandboxProgressViewModel = ELREVIA.Installer.WPF.ViewModels.Sandbox.CreateSandboxFromInstallation.CreateSandboxProgressViewModel;
using DuplicateSandboxProgressViewModel = ELREVIA.Installer.WPF.ViewModels.Sandbox.DuplicateSandbox.DuplicateSandboxProgressViewModel;
using ISandboxProgressViewModel = ELREVIA.Installer.WPF.ViewModels.Sandbox.ISandboxProgressViewModel;
using NewInstallationExpressViewModel = ELREVIA.Installer.WPF.ViewModels.NewInstallation.NewInstallationExpressViewModel;
using NewInstallationViewModel = ELREVIA.Installer.WPF.ViewModels.NewInstallation.NewInstallationViewModel;
using PackageInformationViewModel = ELREVIA.Installer.WPF.ViewModels.PackageInformation.PackageInformationViewModel;
using PageAddOnConfigurationViewModel = ELREVIA.Installer.WPF.ViewModels.SetupConfiguration.PageAddOnConfigurationViewModel;
using PageConfigurationOverviewViewModel = ELREVIA.Installer.WPF.ViewModels.SetupConfiguration.PageConfigurationOverviewViewModel;
using PageSetupConfigurationViewModel = ELREVIA.Installer.WPF.ViewModels.SetupConfiguration.PageSetupConfigurationViewModel;
using RegisterSandboxDialogViewModel = ELREVIA.Installer.WPF.ViewModels.Sandbox.RegisterSandboxDialogViewModel;
using SandboxSelectDirectoryViewModel = ELREVIA.Installer.WPF.ViewModels.Sandbox.SandboxSelectDirectoryViewModel;
using SelectInstallationTypeViewModel = ELREVIA.Installer.WPF.ViewModels.NewInstallation.SelectInstallationTypeViewModel;
using WizardHostViewModel = ELREVIA.Installer.WPF.ViewModels.Wizard.WizardHostViewModel;

namespace ELREVIA.Installer.WPF.ViewModels
{
    /// <summary>
    ///     Gets the view model for the application.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public sealed class ViewModelLocator
    {
        /// <summary>
        /// Set once by a constructor and only read by the properties below; no property checks it,
        /// so a null provider fails on the first property read, not at construction.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// A new resolution happens on each read, so two bindings to this property see the same
        /// object only if the type is registered with a single-instance lifetime.
        /// </summary>
        public NavBarViewModel NavBarViewModel => _serviceProvider.GetRequiredService<NavBarViewModel>();

        public IInstallationsViewModel InstallationsViewModel =>
            _serviceProvider.GetRequiredService<IInstallationsViewModel>();

        public SettingsViewModel SettingsViewModel => _serviceProvider.GetRequiredService<SettingsViewModel>();

        public NewInstallationViewModel NewInstallationViewModel =>
            _serviceProvider.GetRequiredService<NewInstallationViewModel>();

        /// <summary>
        /// The property name differs from the resolved interface name; XAML binds to the property
        /// name, while the container needs an IInstallationWizardMainViewModel registration.
        /// </summary>
        public IInstallationWizardMainViewModel InstallationWizardDialogMainViewModel =>
            _serviceProvider.GetRequiredService<IInstallationWizardMainViewModel>();

        public IFooterViewModel FooterViewModel => _serviceProvider.GetRequiredService<IFooterViewModel>();

        public AboutViewModel AboutViewModel => _serviceProvider.GetRequiredService<AboutViewModel>();

        public CreditsViewModel CreditsViewModel => _serviceProvider.GetRequiredService<CreditsViewModel>();

        public SelectInstallationViewModel SelectInstallationViewModel =>
            _serviceProvider.GetRequiredService<SelectInstallationViewModel>();

        public TerminateProcessViewModel TerminateProcessViewModel =>
            _serviceProvider.GetRequiredService<TerminateProcessViewModel>();

        public RegisterSandboxDialogViewModel RegisterSandboxDialogViewModel =>
            _serviceProvider.GetRequiredService<RegisterSandboxDialogViewModel>();

        public ICreateSandboxViewModel CreateSandboxViewModel =>
            _serviceProvider.GetRequiredService<ICreateSandboxViewModel>();

        public IInstallationEditorViewModel InstallationEditorViewModel =>
            _serviceProvider.GetRequiredService<IInstallationEditorViewModel>();

        public ExecutableInformationDialogViewModel ExecutableInformationDialogViewModel =>
            _serviceProvider.GetRequiredService<ExecutableInformationDialogViewModel>();

        public SelfUpdateViewModel SelfUpdateViewModel =>
            _serviceProvider.GetRequiredService<SelfUpdateViewModel>();

        public PackageInformationViewModel PackageInformationViewModel =>
            _serviceProvider.GetRequiredService<PackageInformationViewModel>();

        public AddOnSelectionViewModel AddOnSelectionViewModel =>
            _serviceProvider.GetRequiredService<AddOnSelectionViewModel>();

        public WizardHostViewModel WizardHostViewModel =>
            _serviceProvider.GetRequiredService<WizardHostViewModel>();

        public SandboxSelectDirectoryViewModel SandboxSelectDirectoryViewModel =>
            _serviceProvider.GetRequiredService<SandboxSelectDirectoryViewModel>();

        /// <summary>
        /// The declared type is the interface, but the concrete CreateSandboxProgressViewModel is
        /// requested, so the container must register that concrete type; a registration under
        /// ISandboxProgressViewModel alone would not satisfy this call.
        /// </summary>
        public ISandboxProgressViewModel CreateSandboxProgressViewModel =>
            _serviceProvider.GetRequiredService<CreateSandboxProgressViewModel>();

        public CreateSandboxDownloadPrerequisitesViewModel CreateSandboxDownloadPrerequisitesViewModel =>
            _serviceProvider.GetRequiredService<CreateSandboxDownloadPrerequisitesViewModel>();

        /// <summary>
        /// Same pattern as CreateSandboxProgressViewModel: both properties share the
        /// ISandboxProgressViewModel type, and which implementation a view receives is chosen only
        /// by the property name it binds to.
        /// </summary>
        public ISandboxProgressViewModel DuplicateSandboxProgressViewModel =>
            _serviceProvider.GetRequiredService<DuplicateSandboxProgressViewModel>();

        public PageSetupConfigurationViewModel PageSetupConfigurationViewModel =>
            _serviceProvider.GetRequiredService<PageSetupConfigurationViewModel>();

        public PageAddOnConfigurationViewModel PageAddOnConfigurationViewModel =>
            _serviceProvider.GetRequiredService<PageAddOnConfigurationViewModel>();

        public PageConfigurationOverviewViewModel PageConfigurationOverviewViewModel =>
            _serviceProvider.GetRequiredService<PageConfigurationOverviewViewModel>();

        public InstallationComparisonViewModel InstallationComparisonViewModel =>
            _serviceProvider.GetRequiredService<InstallationComparisonViewModel>();

        public SelectInstallationTypeViewModel SelectInstallationTypeViewModel =>
            _serviceProvider.GetRequiredService<SelectInstallationTypeViewModel>();
        
        public NewInstallationExpressViewModel NewInstallationExpressViewModel =>
            _serviceProvider.GetRequiredService<NewInstallationExpressViewModel>();

        /// <summary>
        /// XAML can only create the locator through a parameterless constructor;
        /// AppServices.ServiceProvider is read once, here, and that value is kept for the locator's
        /// lifetime.
        /// </summary>
        public ViewModelLocator() : this(AppServices.ServiceProvider)
        {
            // Parameterless constructor for use in XAML
        }

        /// <summary>
        /// Lets code or tests supply their own provider; the argument is stored without validation.
        /// </summary>
        public ViewModelLocator(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }
    }
}
