/*
 * Adjusts the package repositories according to customization flags once the installer services
 * exist. The collaborators arrive through the constructor, and ApplyCustomization is then called
 * to act on them. The only adjustment it makes reads the "DisableDefaultAddOnChannel" flag in the
 * "Services" section and, when that flag is set, removes the "Releases" channel from the package
 * repository provider.
 */
namespace ELREVIA.ValreFen.CLI
{
    using System.Collections.Generic;

    using ELREVIA.Installer;
    using ELREVIA.Installer.Customization;
    using ELREVIA.Installer.Services;

    /// <summary>
    /// Implements the customization that should always be run for CLI apps after ELREVIA Installer is up and running.
    /// </summary>
    sealed class CliCustomizer
    {
        private readonly ICustomization _customization;
        private readonly ISetupRepositoryProvider _setupRepos;
        private readonly IPackageRepositoryProvider _packageRepos;
        private readonly IEnumerable<IInstallationProvider> _installationProviders;

        public CliCustomizer(ICustomization customization, ISetupRepositoryProvider setupRepos,
            IPackageRepositoryProvider packageRepos, IEnumerable<IInstallationProvider> installationProviders)
        {
            _customization = customization;
            _setupRepos = setupRepos;
            _packageRepos = packageRepos;
            _installationProviders = installationProviders;
        }

        /// <summary>
        /// It only takes a channel away and never adds one back, so clearing the flag has no effect
        /// on a provider that was already adjusted.
        /// </summary>
        public void ApplyCustomization()
        {
            if (_customization.IsFlagSet("Services", "DisableDefaultAddOnChannel"))
            {
                _packageRepos.RemoveChannel("Releases");
            }
        }
    }
}
