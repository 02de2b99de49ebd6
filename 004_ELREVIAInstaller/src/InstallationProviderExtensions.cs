using ELREVIA.Installer.Customization;
using Deployment.Repository.Setup;

namespace ELREVIA.Installer;

/// <summary>
/// Every method asks the customization providers in enumeration order and returns the first
/// non-null answer; only then is the provider without a customization key asked. Exceptions from
/// any provider are swallowed so one faulty customization cannot stop the lookup.
/// </summary>
public static class InstallationProviderExtensions
{
    /// <summary>
    /// Tries to parse product information for a given product ID string
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="productIdString">product ID string together with its customization key</param>
    /// <returns>Parsed product information, or <c>null</c></returns>
    public static IProductId ParseProductId(this IEnumerable<IInstallationProvider> providers, 
        string productIdString)
    {
        // A null provider collection yields no result instead of throwing.
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        // If several providers lack a customization key, only the first one is used as fallback.
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null);
        foreach (var provider in nonDefault)
        {
            try
            {
                // A provider that does not recognize the string is expected to return null or
                // throw; both move on to the next provider.
                var product = provider.Parse(productIdString);
                if (product != null)
                    return product;
            }
            catch
            {
                // nothing to do
            }
        }
        
        try
        {
            return defaultProvider?.Parse(productIdString);
        }
        catch
        {
            // A failing fallback turns into null, matching the documented contract of returning
            // null when nothing parses.
            return null;
        }
    }
    
    /// <summary>
    /// Tries to parse an product information for a given setup key
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="setup">Setup key</param>
    /// <returns>Parsed product information, or <c>null</c></returns>
    public static IProductKey GetProductKey(this IEnumerable<IInstallationProvider> providers, 
        SetupKey setup)
    {
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null);
        foreach (var provider in nonDefault)
        {
            try
            {
                // setup is dereferenced inside the try block, so a null setup ends up as a null
                // result rather than an exception.
                var key = provider.GetProductKey(setup.Product, setup.Generation, setup.Bit);
                if (key != null)
                    return key;
            }
            catch
            {
                // nothing to do
            }
        }

        try
        {
            return defaultProvider?.GetProductKey(setup.Product, setup.Generation, setup.Bit);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Tries to resolve the product information for a given build version number
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="key">Product information</param>
    /// <param name="patch">Patch version</param>
    /// <param name="hotfix">Hotfix version</param>
    /// <param name="build">Build version</param>
    /// <param name="annotation">Annotation</param>
    /// <returns>Product information based on the version, or <c>null</c></returns>
    public static IProductVersion GetProductVersion(this IEnumerable<IInstallationProvider> providers, 
        IProductKey key, int patch, int hotfix, int build, string annotation)
    {
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null);
        
        // Patch, hotfix, build and annotation are passed unchanged; interpreting them is left to
        // each provider.
        foreach (var provider in nonDefault)
        {
            try
            {
                var pVersion = provider.GetProductVersion(key, patch, hotfix, build, annotation);
                if (pVersion != null)
                    return pVersion;
            }
            catch
            {
                // nothing to do
            }
        }
        
        try
        {
            return defaultProvider?.GetProductVersion(key, patch, hotfix, build, annotation);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Tries to resolve the product ID based on product information
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="productKey">Product information</param>
    /// <param name="productVersion">Version information</param>
    /// <returns>Resolved product ID or <c>null</c></returns>
    public static IProductId GetProductId(this IEnumerable<IInstallationProvider> providers, 
        IProductKey productKey, IProductVersion productVersion)
    {
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null);
        
        foreach (var provider in nonDefault)
        {
            try
            {
                var productId = provider.GetProductId(productKey, productVersion);
                if (productId != null)
                    return productId;
            }
            catch
            {
                // nothing to do
            }
        }
        
        try
        {
            return defaultProvider?.GetProductId(productKey, productVersion);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries to create the installation arguments for the installation of the ELREVIA setup installer.
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="context">Context for the setup arguments.</param>
    /// <returns>A string with all arguments needed for the ELREVIA setup, or null, if the customization of the setup arguments failed.</returns>
    public static string CreateSetupArguments(this IEnumerable<IInstallationProvider> providers, 
        Models.SetupArgumentsContext2 context)
    {
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null);
        
        foreach (var provider in nonDefault)
        {
            try
            {
                string result;
                // The newest interface is tested first because IInstallationProvider3 providers
                // may also implement IInstallationProvider2; older providers get the context
                // spread out into separate arguments.
                switch (provider)
                {
                    case IInstallationProvider3 p3:
                        result = p3.CreateSetupArguments(context);
                        break;
                    case IInstallationProvider2 p2:
                        result = p2.CreateSetupArguments(context);
                        break;
                    default:
                        result = provider.CreateSetupArguments(context.SetupPath, context.ProductId, context.Silent, context.IsModular, context.DestinationFolder, context.InstallationName, context.LogFilePath, context.NoPackage);
                        break;
                }

                // A null result means this provider does not customize the setup, so the next one
                // is tried.
                if (result != null)
                    return result;
            }
            catch
            {
                // nothing to do
            }
        }
        
        try
        {
            // The fallback selects the same interface version as the loop; a null default provider
            // reaches the last arm and yields null.
            return defaultProvider switch
            {
                IInstallationProvider3 p3 => p3?.CreateSetupArguments(context),
                IInstallationProvider2 p2 => p2?.CreateSetupArguments(context),
                _ => defaultProvider?.CreateSetupArguments(context.SetupPath, context.ProductId, context.Silent, context.IsModular, context.DestinationFolder, context.InstallationName, context.LogFilePath, context.NoPackage)
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries to generate a start argument to start the ELREVIA IDE. The arguments are used to open a profile and projects afterwards.
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="info">The information about the target installation.</param>
    /// <param name="profile">The profile that should be opened.</param>
    /// <param name="projectPath">The projectpath that should be opened.</param>
    /// <param name="proposedArguments">The additional arguments added to for the IDE</param>
    /// <returns>A string with all arguments needed for opening a profile, or null, if a generation of the start arguments failed.</returns>
    public static string CreateStartArguments(this IEnumerable<IInstallationProvider> providers, 
        IInstallationInfo info, string profile, string projectPath, string proposedArguments)
    {
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null);
        
        foreach (var provider in nonDefault)
        {
            try
            {
                // Each provider may replace the proposed arguments entirely; the first non-null
                // string wins.
                var result = provider.CreateStartArguments(info, profile, projectPath, proposedArguments);
                if (result != null)
                    return result;
            }
            catch
            {
                // nothing to do
            }
        }

        try
        {
            return defaultProvider?.CreateStartArguments(info, profile, projectPath, proposedArguments);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Tries to resolve the flag for multiple repositories for installations. If the flag is set the installer will try to resolve different repositories for handling the installation of a product together with its update check.
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="productId">The product information the resolution is based on.</param>
    /// <returns><c>true</c> if different repositories are supported by the product, <c>false</c> otherwise.</returns>
    public static bool CanBeInstalledWithSeparateRepositories(this IEnumerable<IInstallationProvider> providers, 
        IProductId productId)
    {
        // A missing provider collection means separate repositories are not supported.
        if (providers == null)
            return false;
        var nonDefault = providers.NonDefaultProviders();
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null) as IInstallationProvider2;
        
        foreach (var provider in nonDefault)
        {
            try
            {
                // Providers not implementing IInstallationProvider2 yield a null result and are
                // skipped, so only providers that give an explicit answer decide.
                var result = (provider as IInstallationProvider2)?.CanBeInstalledWithSeparateRepositories(productId);
                if (result.HasValue)
                    return result.Value;
            }
            catch
            {
                // nothing to do
            }
        }
        
        try
        {
            // The fallback is only consulted as IInstallationProvider2; a default provider without
            // that interface answers false.
            return defaultProvider?.CanBeInstalledWithSeparateRepositories(productId) ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Tries to resolve for the existence of a minimal product, that supports only essential features.
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="productId">The product information the resolution is based on.</param>
    /// <returns>The product information of the essential product if existent, <c>null</c> otherwise.</returns>
    public static IProductId GetEssentialsOnly(this IEnumerable<IInstallationProvider> providers, 
        IProductId productId)
    {
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        // The fallback is cast to IInstallationProvider3, so an older default provider gives null
        // here.
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null) as IInstallationProvider3;
        
        foreach (var provider in nonDefault)
        {
            try
            {
                IProductId result = null;
                // Only IInstallationProvider3 providers can name an essentials-only product;
                // others are skipped.
                result = (provider as IInstallationProvider3)?.GetEssentialsOnly(productId);
                if (result != null)
                    return result;
            }
            catch
            {
                // nothing to do
            }
        }
        
        try
        {
            return defaultProvider?.GetEssentialsOnly(productId);
        }
        catch
        {
            return null;
        }
    }
    
    /// <summary>
    /// Tries to resolve the default product.
    /// </summary>
    /// <param name="providers">Collections of providers</param>
    /// <param name="productId">The product information the resolution is based on.</param>
    /// <returns>The product information of the default product if existent, <c>null</c> otherwise.</returns>
    public static IProductId GetDefaultProduct(this IEnumerable<IInstallationProvider> providers, 
        IProductId productId)
    {
        if (providers == null)
            return null;
        var nonDefault = providers.NonDefaultProviders();
        // Same rule as GetEssentialsOnly: only IInstallationProvider3 providers, including the
        // fallback, can name a default product.
        var defaultProvider = providers.FirstOrDefault(p => p.CustomizationKey == null) as IInstallationProvider3;
        
        foreach (var provider in nonDefault)
        {
            try
            {
                IProductId result = null;
                result = (provider as IInstallationProvider3)?.GetDefaultProduct(productId);
                if (result != null)
                    return result;
            }
            catch
            {
                // nothing to do
            }
        }
        
        try
        {
            return defaultProvider?.GetDefaultProduct(productId);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Providers whose customization key is null or one of the two target keys never take part in
    /// the customization loop; the null-key provider is only used as fallback.
    /// </summary>
    private static IEnumerable<IInstallationProvider> NonDefaultProviders(this IEnumerable<IInstallationProvider> providers)
    {
        return providers.Where(p => p.CustomizationKey != null && p.CustomizationKey != "Apaddon Target" && p.CustomizationKey != "Sandbox Target");
    }
}
