/*
 * Extends the installation provider contract twice: IInstallationProvider2 builds setup arguments
 * from a SetupArgumentsContext and reports separate-repository support, and IInstallationProvider3
 * adds essentials-only and default product lookups plus a SetupArgumentsContext2 overload.
 */
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.Customization
{
    public interface IInstallationProvider2 : IInstallationProvider
    {
        string CreateSetupArguments(SetupArgumentsContext context);

        bool CanBeInstalledWithSeparateRepositories(IProductId productId);
    }


    public interface IInstallationProvider3 : IInstallationProvider2, IInstallationProvider
    {
        IProductId GetEssentialsOnly(IProductId productId);

        IProductId? GetDefaultProduct(IProductId productId);

        string CreateSetupArguments(SetupArgumentsContext2 context);
    }
}
