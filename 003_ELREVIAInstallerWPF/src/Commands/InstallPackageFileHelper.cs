/*
 * Turns a package file path or a repository add-on into a PackageInfo, then asks the package
 * manager service about every local installation not marked corrupt. Both public overloads lead
 * into the private async overload, which collects the suitable installations and the refusal
 * messages the service appends. The result is a SelectInstallationViewValues holding either the
 * suitable installations with a prompt text, or an empty list with an error text. A file whose
 * manifest cannot be read ends early with an error, and no installation is checked.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.ViewModels;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.WPF.Commands;

/// <summary>
/// Finds the local installations a package (a file or a repository add-on) can be installed into,
/// for the installation selection dialog.
/// </summary>
internal sealed class InstallPackageFileHelper
{
    private readonly ILocalPackageHandler _localPackageHandler;
    private readonly IInstallationTarget _installationTarget;
    private readonly IPackageManagerService _packageManagerService;
    private readonly ILogger _logger;

    public InstallPackageFileHelper(ILocalPackageHandler localPackageHandler, IInstallationTarget installationTarget,
        IPackageManagerService packageManagerService, ILogger logger)
    {
        _localPackageHandler = localPackageHandler;
        _installationTarget = installationTarget;
        _packageManagerService = packageManagerService;
        _logger = logger;
    }

    public Task<SelectInstallationViewValues> GetViewValues(string packageFilePath)
    {
        // Because of the null-conditional call, a missing local package handler is treated like an
        // unreadable package: both give a null manifest.
        var manifest = _localPackageHandler?.GetLocalPackageManifest(packageFilePath);
        if (manifest == null)
        {
            var error = string.Format(Resources.InvalidPackagePath, Path.GetFileName(packageFilePath));
            return Task.FromResult(new SelectInstallationViewValues([], null, error));
        }

        // Only this path sets Path on the PackageInfo; the add-on overload builds it without a
        // file path.
        return GetViewValues(new PackageInfo(manifest) { Path = packageFilePath });
    }

    public Task<SelectInstallationViewValues> GetViewValues(AddOn addOn) => GetViewValues(new PackageInfo(addOn));

    /// <summary>
    /// Lists the installations that accept the package; with none, the reasons given by the
    /// installations become the error text.
    /// </summary>
    private async Task<SelectInstallationViewValues> GetViewValues(PackageInfo package)
    {
        var suitable = new List<Installation>();
        var messages = new List<string>();
        // Corrupt installations are dropped before any check, so they never appear in the list or
        // add messages.
        foreach (var installation in _installationTarget.GetLocalInstallations(false).Where(i => !i.IsCorrupt))
        {
            try
            {
                // One messages list is shared by all installations, so reasons add up across the
                // loop. The version callback ignores its argument and returns this installation's
                // package manager version.
                if (await _packageManagerService.CanPackagesBeInstalled(installation, [package], messages,
                        _ => Task.FromResult(installation.GetPackageManagerVersion())))
                {
                    suitable.Add(installation);
                }
            }
            catch (Exception e)
            {
                // If the check fails for one installation, it is logged and that installation is
                // left out; the loop goes on with the rest.
                _logger.LogWarning(e, "Could not check {Package} against {Installation}", package.Name, installation.InstallationName);
            }
        }

        // Falls back to the key's text when the package has no name; if both are null, the
        // placeholder is formatted as empty.
        var name = package.Name ?? package.Key?.ToString();
        if (suitable.Count == 0)
        {
            // Several installations can give the same reason, so duplicates are removed. Three
            // installations refusing for one reason give the header line plus one reason line.
            var error = string.Join(Environment.NewLine,
                new[] { string.Format(Resources.NoSuitableInstallationForPackage_0, name) }.Concat(messages.Distinct()));
            return new SelectInstallationViewValues([], null, error);
        }

        return new SelectInstallationViewValues(suitable, string.Format(Resources.SelectInstallationForPackage_0, name), null);
    }
}
