/*
 * Post-install actions that open a project or HTML content. Each comes in two forms: from a single
 * package file path, or from a set of PackageInfo entries together with an installation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;

namespace ELREVIA.Installer.WPF.Services;

/// <summary>
/// Service providing post-install actions
/// </summary>
public interface IPostInstallActionService
{
    Task<bool> HandlePostInstallOpenProjectAction(string packageFilePath,
                                                  Installation installation);

    Task<bool> HandlePostInstallOpenProjectAction(IEnumerable<PackageInfo> packages, Installation installation);

    /// <summary>
    /// Only the open-project variants return a bool; the HTML variants return a plain Task.
    /// </summary>
    Task HandlePostInstallOpenHtmlAction(string packageFilePath);

    Task HandlePostInstallOpenHtmlAction(IEnumerable<PackageInfo> packages, Installation installation);
}
