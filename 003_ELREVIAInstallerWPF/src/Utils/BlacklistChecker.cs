/*
 * Finds which packages an installation's blacklist blocks and looks for an unblocked newer version
 * of each in the installation's add-on channel. It then asks the user to accept the removals and
 * replacements. The public overloads both feed CheckAsync: one with the installation's current
 * add-ons, the other with given packages for the installation found at a path. CheckAsync returns
 * whether anything was blocked, the user's answer, and the lists to remove and to install. A
 * missing installation, no packages or any failure all give nothing found with empty lists, and
 * the Yes/No message appears only when at least one package is blocked.
 */
using System.Text;
using System.Windows;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.Services.PlugInCache;
using ELREVIA.Installer.WPF.Services;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.Utils;

/// <summary>
/// Checks packages against the blacklist of their installation. Blocked packages are to be
/// removed, and where the add-on channel has a newer version that is not blocked, that version is
/// to be installed instead; the user confirms both lists before anything goes on.
/// </summary>
public sealed class BlacklistChecker : IBlackListChecker
{
    private readonly IInstallationTarget _installationTarget;
    private readonly IPlugInCacheService _plugInCacheService;
    private readonly IPackageRepositoryProvider _packageRepositoryProvider;
    private readonly IDialogService _dialogService;
    private readonly ILogger<BlacklistChecker> _logger;

    public BlacklistChecker(IInstallationTarget installationTarget, IPlugInCacheService plugInCacheService,
        IPackageRepositoryProvider packageRepositoryProvider, IDialogService dialogService, ILogger<BlacklistChecker> logger)
    {
        _installationTarget = installationTarget;
        _plugInCacheService = plugInCacheService;
        _packageRepositoryProvider = packageRepositoryProvider;
        _dialogService = dialogService;
        _logger = logger;
    }

    /// <summary>
    /// The installation's add-ons before a setup update; userAccepted is null when nothing is blocked.
    /// </summary>
    public async Task<(bool blackListUsed, bool? userAccepted, List<PackageInfo> removePackages, List<AddOn> updatePackages)> CheckPackageBlackList(
        IProductId update, Installation installation)
    {
        // Each add-on is wrapped as a PackageInfo. A null installation or add-on list gives an
        // empty list, which CheckAsync treats as nothing found.
        var packages = installation?.AddOns?.Select(addOn => new PackageInfo(addOn)).ToList() ?? [];
        return await CheckAsync(installation, packages);
    }

    /// <summary>
    /// Packages about to be installed; the confirmation is true when nothing is blocked.
    /// </summary>
    public async Task<(bool shouldCheckPackages, bool? confirmSelectionResult, List<PackageInfo> addOnsToRemove, List<AddOn> addOnsToInstall)> CheckPackageBlackList(
        string installationPath, List<PackageInfo> packages)
    {
        var (found, accepted, remove, install) = await CheckAsync(GetInstallation(installationPath), packages);
        // The first value is always true. When nothing was blocked the confirmation becomes true;
        // otherwise it is the message box answer.
        return (true, found ? accepted : true, remove, install);
    }

    private Installation GetInstallation(string installationPath)
    {
        try
        {
            // A lookup failure is logged and treated as no installation, which makes CheckAsync
            // skip the check.
            return _installationTarget.GetInstallationFromPath(installationPath);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "No installation found at {Path} for the blacklist check", installationPath);
            return null;
        }
    }

    private async Task<(bool found, bool? accepted, List<PackageInfo> remove, List<AddOn> install)> CheckAsync(
        Installation installation, List<PackageInfo> packages)
    {
        var remove = new List<PackageInfo>();
        var install = new List<AddOn>();
        if (installation == null || packages == null || packages.Count == 0)
        {
            return (false, null, remove, install);
        }

        try
        {
            // The plug-in cache is fetched once and reused by IsBlocked for both the given
            // packages and the candidate replacements.
            var plugInCache = await _plugInCacheService.GetPlugInCache(installation.Info);
            // A package counts as blocked only when it is on the blacklist and the prevent flag is
            // set; a listed package without that flag is kept.
            bool IsBlocked(PackageInfo package) =>
                installation.Info.IsPackageInBlackList(package, plugInCache, out var prevent, out _) && prevent;

            remove.AddRange(packages.Where(IsBlocked));
            // Without an add-on channel no repository is looked up and the loop below runs over
            // nothing, so blocked packages are only removed.
            var repository = string.IsNullOrEmpty(installation.Settings?.AddOnChannel)
                ? null
                : _packageRepositoryProvider[installation.Settings.AddOnChannel];
            foreach (var package in repository == null ? [] : remove)
            {
                var versions = await _packageRepositoryProvider.FindNewestCompatibleUpdates(repository, package, UpdateMode.Mode.All);
                // Only versions strictly above the blocked one count, and the highest of them is
                // fetched. A null versions result skips the package.
                var newest = versions?.Where(v => v > package.Version).Max();
                var addOn = newest == null ? null : await _packageRepositoryProvider.GetAddOn(repository, package.Key, newest, null, CancellationToken.None);
                // The replacement is kept only if it is not blocked itself, so an update never
                // brings back a blocked package.
                if (addOn != null && !IsBlocked(new PackageInfo(addOn)))
                {
                    install.Add(addOn);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Blacklist check failed for {Installation}", installation.Info.Location);
            // Any failure drops partial results and reports nothing found, so the path-based
            // overload then confirms with true.
            return (false, null, new List<PackageInfo>(), new List<AddOn>());
        }

        // If no package is blocked, no message is shown and the answer stays null.
        if (remove.Count == 0)
        {
            return (false, null, remove, install);
        }

        var message = new StringBuilder().AppendLine(Resources.BlackListPackagesRemoved);
        // A package without a name is listed by its key, and each line gives the name and version.
        remove.ForEach(p => message.AppendLine($"  {p.Name ?? p.Key.ToString()} {p.Version}"));
        if (install.Count > 0)
        {
            message.AppendLine().AppendLine(Resources.BlackListPackagesUpdated);
            install.ForEach(a => message.AppendLine($"  {a.Name} {a.Package.Version}"));
        }

        message.AppendLine().Append(Resources.BlackListContinue);
        // A Yes/No box with no cancel button, so Yes gives true and No gives false.
        var accepted = _dialogService.ShowMessage(message.ToString(), Resources.BlackListTitle, false, true, MessageBoxImage.Warning);
        return (true, accepted, remove, install);
    }
}
