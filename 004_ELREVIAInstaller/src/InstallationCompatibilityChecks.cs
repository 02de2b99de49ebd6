using System.Reactive.Linq;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer;

/// <summary>
/// Extension checks run before packages are installed into an existing installation; each returns
/// false on the first blocking reason and adds a localized message to the caller's list.
/// </summary>
public static class InstallationCompatibilityChecks
{
    /// <summary>
    /// Checks if all packages are compatible with the installation by determining if all package entries are flagged.
    /// </summary>
    /// <param name="packages">The package entries to check.</param>
    /// <param name="messages">A list where error messages can be added to, if information for more specific error handling is needed.</param>
    /// <returns>An indicator if all packages are compatible.</returns>
    public static bool CheckPackageAvailability(
        this IEnumerable<PackageInfo> packages, IList<string> messages)
    {
        // All() is true for an empty sequence, so an empty package list is reported as not
        // available; a mix of available and unavailable packages passes.
        if (packages.All(p => p.Status.Availability == PackageAvailability.NotAvailable))
        {
            // The null-conditional lets callers pass null for messages when they only need the
            // result.
            messages?.Add(Resources.Error_PackagesNotAvailable);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks, if the given target has the correct PackageManager-Version to install packages.
    /// </summary>
    /// <param name="target">The target where the PackageManager is installed.</param>
    /// <param name="packages">The packages which should be installed.</param>
    /// <param name="getAvailablePackageManagerVersion">
    /// A callback that should return the currently available PackageManagerVersion
    /// </param>
    /// <param name="messages">A list where error messages can be added to, if information for more specific error handling is needed.</param>
    /// <param name="silent">A value indicating whether the check is performed silently, or should alert about any errors.</param>
    /// <returns>An indicator if the PackageManager is compatible.</returns>
    public static async Task<bool> CheckPackageManager(
        this IInstallationInfo target,
        IList<PackageInfo> packages,
        Func<bool /* silent */, Task<Deployment.Repository.Versioning.SemanticVersion>> getAvailablePackageManagerVersion,
        IList<string> messages,
        bool silent)
    {
        // Only packages whose required version exceeds the installed package manager are
        // collected; packages without a requirement never block.
        var installedPMVersion = target.GetPackageManagerVersion();
        var requestedPMVersions = packages.Where(pi =>
            pi.Status.RequiredInstallerVersion != null &&
            !installedPMVersion.IsGreaterOrEqual(pi.Status.RequiredInstallerVersion)).ToArray();

        if (requestedPMVersions.Length > 0)
        {
            // Only the highest requirement is compared against the newest available version,
            // because meeting it meets every lower one too.
            var packageWithHighestRequiredPMVersion =
                requestedPMVersions.MaxBy(x => x.Status.RequiredInstallerVersion);
            // The callback is only awaited when an update is actually needed, so an up-to-date
            // installation never queries for the newest version.
            var newestPMVersion = await getAvailablePackageManagerVersion.Invoke(silent);
            if (!newestPMVersion.IsGreaterOrEqual(packageWithHighestRequiredPMVersion.Status
                .RequiredInstallerVersion))
            {
                // The message names the installed version rather than the newest available one,
                // since that is the version the package cannot use.
                messages?.Add(string.Format(Resources.Error_Package_0_OutdatedPackageManager,
                    packageWithHighestRequiredPMVersion.Name,
                    packageWithHighestRequiredPMVersion.Status.RequiredInstallerVersion, installedPMVersion));
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks if packages can be installed on the installation info by determining if all needed dependencies are available for the installation.
    /// </summary>
    /// <param name="target">The installation information to check the installation for.</param>
    /// <param name="packages">The package entries to check the installation for.</param>
    /// <param name="messages">A list where error messages can be added to, if information for more specific error handling is needed.</param>
    /// <param name="provider">A package repository provider to lookup information about plug-ins within add-ons.</param>
    /// <param name="channel">The source channel, the package to install belongs to.</param>
    /// <param name="cancellationToken">A token to cancel the check process.</param>
    /// <returns>An indicator if all packages can be installed on the installation info.</returns>
    public static async Task<bool> CheckPackageInstallation(
        this IInstallationInfo target,
        IList<PackageInfo> packages,
        IList<string> messages,
        IPackageRepositoryProvider provider,
        string channel,
        Services.PlugInCache.IPlugInCacheService plugInCacheService,
        CancellationToken cancellationToken = default)
    {
        var compatible = true;

        if (cancellationToken.IsCancellationRequested)
            return false;

        // The plug-in cache is loaded once for the target and shared by every package and
        // component check below.
        var plugInCache = await plugInCacheService.GetPlugInCache(target);

        foreach (var package in packages)
        {
            if (cancellationToken.IsCancellationRequested)
                return false;

            // After the first incompatible package, later packages are skipped but the loop keeps
            // running so cancellation is still observed.
            if (compatible)
                compatible = await CheckPackageInstallation(target, plugInCache, package, messages, provider, channel);
        }

        return compatible;
    }

    /// <summary>
    /// Order matters: the blocked-package check runs first, then the 64-bit check, then
    /// per-component dependency checks; each stops at the first failure.
    /// </summary>
    private static async Task<bool> CheckPackageInstallation(
        IInstallationInfo target,
        TorlaRix.PlugInCache plugInCache,
        PackageInfo packageInfo,
        IList<string> messages,
        IPackageRepositoryProvider provider,
        string channel,
        CancellationToken cancellationToken = default)
    {
        // Both the call's return value and the blackListed out value must be true; a true return
        // alone does not block the package.
        var isBlackListed = target.IsPackageInBlackList(packageInfo, plugInCache, out var blackListed, out var hasReplacements) && blackListed;
        if (isBlackListed)
        {
            // When replacements exist the package is reported as not installable in a sandbox
            // instead of as blocked outright; this path uses messages without a null check, unlike
            // the 64-bit path.
            messages.Add(hasReplacements
                ? string.Format(Resources._0_CannotBeInstalledInSandbox, packageInfo.Name)
                : string.Format(Resources.PackageIsBlacklisted, packageInfo.Name,
                    packageInfo.Version, target.ProductId));

            return false;
        }

        // Dependency packages are exempt from the 64-bit requirement; only packages chosen
        // directly must declare 64-bit compatibility.
        if (target.ProductId.Bit == 64 && !packageInfo.Status.IsDependency && !packageInfo.Status.Is64BitCompatible)
        {
            messages?.Add(string.Format(Resources.Package0Not64Compatible, packageInfo.Name));
            return false;
        }

        var result = true;
        // A package without components has nothing further to check and counts as compatible.
        foreach (var component in packageInfo.Status.Components ?? Enumerable.Empty<Deployment.Repository.Package.Metadata.PackageComponent>())
        {
            if (cancellationToken.IsCancellationRequested)
                return false;

            if (result)
            {
                result = await CheckComponentInstallation(new CheckComponentInstallationParameters
                {
                    Target = target,
                    PlugInCache = plugInCache,
                    Component = component,
                    Messages = messages,
                    PackageInfo = packageInfo,
                    Provider = provider,
                    Channel = channel
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Passes when the version the profile's constraint selects from the cached plug-in versions is
    /// at least the required minimum, e.g. found 2.1 against minimum 2.0.
    /// </summary>
    private static async Task<bool> CheckComponentMinPlugin(
        Deployment.Repository.Package.Metadata.MinimumPlugInVersionDependency minPlugIn,
        TorlaRix.Components.Profile profile,
        TorlaRix.PlugInCache plugInCache,
        PackageInfo packageInfo,
        IPackageRepositoryProvider provider,
        string channel,
        IList<string> messages)
    {

        
        var minVersion = minPlugIn.Version.ToVersion();
        var found = profile.GetVersionConstraint(minPlugIn.PlugIn)?.FindVersionFast(plugInCache.GetPlugInVersionsFast(minPlugIn.PlugIn));
        if (found != null && found >= minVersion)
            return true;

        // A plug-in that is present but too old is named by its cached title; a missing plug-in is
        // looked up as an add-on in the repository so the message can name it.
        if (found != null)
        {
            var foundPlugInInfo = plugInCache.GetPlugInInformation(new(minPlugIn.PlugIn, found));
            // AddMessage skips duplicates, because the same dependency is checked once per profile
            // and would otherwise repeat its text.
            AddMessage(string.Format(Resources.Error_Version_0_OrHigherOf_1_RequiredForPackage_2, minVersion,
                foundPlugInInfo.Title, packageInfo.Name), messages);
        }
        else
        {
            var addOn = await GetAddOn(minPlugIn.PlugIn, provider, channel);
            if (addOn != null)
                AddMessage(string.Format(Resources.Error_Version_0_OrHigherOf_1_RequiredForPackage_2,
                    minVersion, addOn.Name, packageInfo.Name), messages);
            else
                AddMessage(string.Format(Resources.Error_Version_0_OrHigherRequiredForPlugIn_1,
                    minVersion,
                    minPlugIn.PlugIn), messages);
        }
        
        return false;
    }

    /// <summary>
    /// Mirror of the minimum check: passes only when the selected version is at most the allowed
    /// maximum, e.g. found 3.0 against maximum 3.2.
    /// </summary>
    private static async Task<bool> CheckComponentMaxPlugin(
        Deployment.Repository.Package.Metadata.MaximumPlugInVersionDependency maxPlugIn,
        TorlaRix.Components.Profile profile,
        TorlaRix.PlugInCache plugInCache,
        PackageInfo packageInfo,
        IPackageRepositoryProvider provider,
        string channel,
        IList<string> messages)
    {
        var maxVersion = maxPlugIn.Version.ToVersion();
        var found = profile.GetVersionConstraint(maxPlugIn.PlugIn)?.FindVersionFast(plugInCache.GetPlugInVersionsFast(maxPlugIn.PlugIn));
        if (found != null && found <= maxVersion)
            return true;
        
        if (found != null)
        {
            var foundPlugInInfo = plugInCache.GetPlugInInformation(new(maxPlugIn.PlugIn, found));
            AddMessage(string.Format(Resources.Error_Version_0_OrLowerOf_1_RequiredForPackage_2, maxVersion,
                foundPlugInInfo.Title, packageInfo.Name), messages);
        }
        else
        {
            var addOn = await GetAddOn(maxPlugIn.PlugIn, provider, channel);
            if (addOn != null)
                AddMessage(string.Format(Resources.Error_Version_0_OrLowerOf_1_RequiredForPackage_2,
                    maxVersion, addOn.Name, packageInfo.Name), messages);
            else
                AddMessage(string.Format(Resources.Error_Version_0_OrLowerRequiredForPlugIn_1,
                    maxVersion,
                    maxPlugIn.PlugIn), messages);
        }

        return false;
    }
    
    /// <summary>
    /// Every dependency is checked against every profile of the target, and all results are
    /// collected before combining, so each failing profile adds its message.
    /// </summary>
    private static async Task<bool> CheckComponentInstallation(CheckComponentInstallationParameters args)
    {
        var validationDependencies = new List<bool>();

        // A component without dependencies needs no profile lookups.
        if (args.Component.Dependencies?.Any() != true)
            return true;

        foreach (var profile in ProfileUtils.GetProfileData(args.Target, args.Target.GetProfiles()))
        {
            if (args.CancellationToken.IsCancellationRequested)
                return false;

            foreach (var dependency in args.Component.Dependencies)
            {
                if (args.CancellationToken.IsCancellationRequested)
                    return false;

                switch (dependency)
                {
                    case Deployment.Repository.Package.Metadata.MinimumPlugInVersionDependency plugIn:
                        validationDependencies.Add(await CheckComponentMinPlugin(plugIn, profile, args.PlugInCache, args.PackageInfo, args.Provider, args.Channel, args.Messages));
                        break;
                    case Deployment.Repository.Package.Metadata.MaximumPlugInVersionDependency plugIn:
                        validationDependencies.Add(await CheckComponentMaxPlugin(plugIn, profile, args.PlugInCache, args.PackageInfo, args.Provider, args.Channel, args.Messages));
                        break;
                    case Deployment.Repository.Package.Metadata.MinimumProfileDependency _:
                        // not validated
                        break;
                }
            }
        }

        // All profiles and dependencies must pass; an empty result list, as with no profiles,
        // counts as compatible.
        return validationDependencies.All(x => x);
    }
    
    private static async Task<Services.IAddOnInformation> GetAddOn(System.Guid id,
        ELREVIA.Installer.Services.IPackageRepositoryProvider provider,
        string channel)
    {
        // The search may report nothing usable by throwing InvalidOperationException; that case is
        // treated like no match and leads to the plug-in-id message.
        Deployment.Repository.ArtifactId<
            Deployment.Repository.Package.PackageKey,
            Deployment.Repository.Versioning.SemanticVersion
        > foundSource = null;
        try
        {
            // The version is left null so the search matches the plug-in in any version.
            var plugInSearchCriteria = new Services.GuidAndVersion(id, null).ToPluginSearchCriteria(null);
            foundSource = provider.Search(channel, plugInSearchCriteria)?.ToEnumerable().FirstOrDefault();
        }
        catch (InvalidOperationException)
        {
        }


        // Only a found source is fetched from the channel's repository and parsed into add-on
        // information.
        if (foundSource != default)
        {
            var result = await provider
                .GetAddOn(provider[channel], foundSource.Key, foundSource.Version);

            return Services.CliAddOnInformation.ParseAddOn(result);
        }

        return null;
    }

    /// <summary>
    /// Adds the text only if an equal string is not already in the list, keeping the list free of
    /// duplicate messages.
    /// </summary>
    private static void AddMessage(string messageToAdd, IList<string> messageList)
    {
        if (!messageList.Any(x => string.Equals(x, messageToAdd)))
            messageList.Add(messageToAdd);
    }
}

/// <summary>
/// Bundles the inputs of one component check; CancellationToken defaults to none when not set.
/// </summary>
public class CheckComponentInstallationParameters
{
    public IInstallationInfo Target { get; init; }
    public TorlaRix.PlugInCache PlugInCache { get; init; }
    public Deployment.Repository.Package.Metadata.PackageComponent Component { get; init; }
    public IList<string> Messages { get; init; }
    public PackageInfo PackageInfo { get; init; }
    public IPackageRepositoryProvider Provider { get; init; }
    public string Channel { get; init; }
    public CancellationToken CancellationToken { get; init; }
}
