using System.Collections.Generic;
using ELREVIA.Installer.Customization;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.Extensibility
{
    /// <summary>
    /// The providers found in the customization plug-ins.
    /// </summary>
    public interface IPluginProvider
    {
        ICustomization Customization { get; }

        IEnumerable<IInstallationProvider> InstallationProviders { get; }

        IEnumerable<IPackageInfoProvider> PackageInfoProviders { get; }

        IEnumerable<IExecutableHandlerProvider> ExecutableHandlerProviders { get; }

        IEnumerable<IReporter> ReporterProvider { get; }

        /// <summary>
        /// Whether any plug-in assembly was loaded.
        /// </summary>
        bool HasOemPlugin { get; }

        string GetCustomIdentifier();
    }
}
