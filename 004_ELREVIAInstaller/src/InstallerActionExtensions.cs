/*
 * Turns installer actions into readable text for display: a header line with the action name and
 * flags, indented detail lines, warnings about required packages that are missing or not 64-bit
 * compatible, and notes about optional packages that are missing. Each IInstallerAction entry
 * point picks a per-type overload by trying `as` casts joined with `??`, so the first cast that
 * succeeds decides the result. The shared helpers AppendValue and AppendPackageList write
 * "name=value" pairs and bulleted package lines. The GetWarning and GetAdditionalInfo overloads
 * for InstallPackagesAction also remove the packages they report from action.Packages. Calling
 * them first therefore changes what GetInfoText later lists for that action.
 */
using System.Text;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Properties;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer;

public static class InstallerActionExtensions
{
    /// <summary>
    /// Added after the caller's indent, so detail lines sit one level deeper than the header line.
    /// </summary>
    private const string INDENT = "    ";

    /// <summary>
    /// A null action fails every cast, so the result is the indent followed by "&lt;null&gt;".
    /// Action types not listed here also fall through, and only their Name is shown.
    /// </summary>
    public static string GetInfoText(this IInstallerAction action, string? indent = null)
    {
        return (action as CreateInstallationAction)?.GetInfoText(indent) ??
               (action as RemoveInstallationAction)?.GetInfoText(indent) ??
               (action as InstallPackagesAction)?.GetInfoText(indent) ??
               (action as UninstallPackagesAction)?.GetInfoText(indent) ??
               (action as CreateSandboxAction)?.GetInfoText(indent) ??
               (action as InstallPrerequisitesAction)?.GetInfoText(indent) ??
               (action as InstallGatewayAction)?.GetInfoText(indent) ??
               (action as SetControlWinServiceAction)?.GetInfoText(indent) ??
               (action as SetDefaultGatewayServiceAction)?.GetInfoText(indent) ??
               $"{indent}{action?.Name ?? "<null>"}";
    }

    /// <summary>
    /// The header reads like "{Name} (Silent=True, NoPackages=False)", because bools are appended
    /// with their ToString form.
    /// </summary>
    public static string GetInfoText(this CreateInstallationAction action, string? indent = null)
    {
        var result = new StringBuilder($"{indent}{action.Name} (")
                         .AppendValue(nameof(action.Silent), action.Silent).Append(", ")
                         .AppendValue(nameof(action.NoPackages), action.NoPackages).Append(')');

        // This line is always written, with ProductId as its value; the Name and Location lines
        // below are added only when their values are not blank.
        result.AppendLine().Append(indent).Append(INDENT).Append("Version: ").Append(action.ProductId);

        if (!string.IsNullOrWhiteSpace(action.InstallationName))
        {
            result.AppendLine().Append(indent).Append(INDENT).Append("Name: '").Append(action.InstallationName)
                .Append('\'');
        }

        if (!string.IsNullOrWhiteSpace(action.TargetLocation))
        {
            result.AppendLine().Append(indent).Append(INDENT).Append("Location: '").Append(action.TargetLocation)
                .Append('\'');
        }

        return result.ToString();
    }

    public static string GetInfoText(this RemoveInstallationAction action, string? indent = null)
    {
        var result = new StringBuilder($"{indent}{action.Name}");

        result.AppendLine().Append(indent).Append(INDENT).Append("Path: '").Append(action.InstallationPath).Append('\'');

        return result.ToString();
    }

    /// <summary>
    /// Packages are split into four sections on a copy, so action.Packages itself is left unchanged
    /// by this method.
    /// </summary>
    public static string GetInfoText(this InstallPackagesAction action, string? indent = null)
    {
        var result = new StringBuilder($"{indent}{action.Name} (")
                         .AppendValue(nameof(action.Silent), action.Silent).Append(", ")
                         .AppendValue(nameof(action.IncludeDependencies), action.IncludeDependencies).Append(')');

        if (!string.IsNullOrWhiteSpace(action.InstallationPath))
        {
            result.AppendLine().Append(indent).Append(INDENT).Append(nameof(action.InstallationPath)).Append(": '")
                .Append(action.InstallationPath).Append('\'');
        }

        // When Packages is null the comparison is null, which counts as false, so the whole block
        // is skipped.
        if (action.Packages?.Count > 0)
        {
            // For the display in the info text we sort the packages into different sections.
            var otherPackages = action.Packages.ToList(); // "Others" (actual packages)
            // The order of the detach steps matters because each step takes its packages out of
            // otherPackages. Missing packages are removed first, then incompatible ones (only if
            // Requires64Bit), then dependencies. As a result each package is shown in exactly one
            // section.
            var missingPackages =
                otherPackages.DetachUnresolved(); // The packages that could not be resolved (See also GetWarning.)
            var nonCompatiblePackages = action.Requires64Bit // The packages that are not compatible (See also GetWarning.)
                                            ? otherPackages.Detach(p => !p.Status.Is64BitCompatible)
                                            : new List<PackageInfo>();
            var dependencies =
                otherPackages.DetachDependencies(); // The packages that will be installed just as dependencies for other packages.

            // No heading is passed, so the regular packages come right after the header. Each
            // later section is skipped when it is empty.
            AppendPackageList(indent, result, otherPackages);
            AppendPackageList(indent, result, dependencies, Resources.Dependencies);
            AppendPackageList(indent, result, missingPackages, Resources.NotAvailable);
            AppendPackageList(indent, result, nonCompatiblePackages, Resources.NotCompatible);
        }

        // Package files are listed as plain paths with no bullet and no heading.
        if (action.PackageFiles?.Count > 0)
        {
            foreach (string file in action.PackageFiles)
            {
                result.AppendLine().Append(indent).Append(INDENT).Append(file);
            }
        }

        return result.ToString();
    }

    public static string GetInfoText(this SetControlWinServiceAction action, string? indent = null)
    {
        StringBuilder result = new StringBuilder($"{indent}{action.Name} ({action.ServiceName})");
        return result.ToString();
    }

    public static string GetInfoText(this SetDefaultGatewayServiceAction action, string? indent = null)
    {
        StringBuilder result = new StringBuilder($"{indent}{action.Name} ({action.ServiceName})");
        return result.ToString();
    }

    public static string GetInfoText(this CreateSandboxAction action, string? indent = null)
    {
        var result = new StringBuilder($"{indent}{action.Name}");

        result.AppendLine().Append(indent).Append(INDENT).Append("Path: '").Append(action.SandboxDirectory).Append('\'');

        return result.ToString();
    }

    /// <summary>
    /// Unlike the other overloads, every sandbox line ends with a line break. With no directories,
    /// the text is the header plus one newline.
    /// </summary>
    public static string GetInfoText(this InstallGatewayAction action, string? indent = null)
    {
        var result = new StringBuilder($"{indent}{action.Name}");

        result.AppendLine();

        foreach (string directory in action.SandboxDirectories)
        {
            result.Append(indent).Append(INDENT).Append("Sandbox directory: '").Append(directory).AppendLine("'");
        }


        return result.ToString();
    }

    public static string GetInfoText(this InstallPrerequisitesAction action, string? indent = null)
    {
        var result = new StringBuilder($"{indent}{action.Name}");

        // A null or empty entry stands for a root that is not yet known, and it is shown as
        // "Prerequisites: 'Download pending'".
        foreach (string directory in action.SandboxRootDirs)
        {
            if (!string.IsNullOrEmpty(directory))
            {
                result.AppendLine().Append(indent).Append(INDENT).Append("Sandbox directory: '").Append(directory)
                    .Append('\'');
            }
            else
            {
                result.AppendLine().Append(indent).Append(INDENT).Append("Prerequisites: '")
                    .Append("Download pending").Append('\'');
            }
        }


        return result.ToString();
    }

    public static string GetInfoText(this UninstallPackagesAction action, string? indent = null)
    {
        var result = new StringBuilder($"{indent}{action.Name} (")
                         .AppendValue(nameof(action.Silent), action.Silent).Append(')');

        if (!string.IsNullOrWhiteSpace(action.InstallationPath))
        {
            result.AppendLine().Append(indent).Append(INDENT).Append(nameof(action.InstallationPath)).Append(": '")
                .Append(action.InstallationPath).Append('\'');
        }

        if (action.Packages?.Count > 0)
        {
            // Example: with packages A and B, where B has a reference whose key matches A, B
            // counts as an add-on. It is moved under the Dependencies heading, and only A stays in
            // the main list.
            List<PackageInfo> packages = action.Packages.ToList();
            //The new list for display in text info are the addons for which 'packages' references
            IEnumerable<PackageInfo> addOns =
                packages.Where(x =>
                    x.Status.References != null &&
                    x.Status.References.Any(reference => packages.Any(y => reference.Key.PackageKeyEquals(y.Key))));

            // The lazy query is materialized first because its predicate reads `packages`.
            // Detaching from that same list while the query is being enumerated would change or
            // break the result.
            List<PackageInfo> addOnsList = addOns.ToList();
            for (int index = 0; index < addOnsList.Count; index++)
            {
                PackageInfo addon = addOnsList[index];
                // Detach removes every element equal to the add-on, not just the first one.
                packages.Detach(r => r.Equals(addon));
            }

            // Unlike AppendPackageList, these lines never show the package path.
            foreach (PackageInfo package in packages)
            {
                result.AppendLine().Append(indent).Append(INDENT).Append("- ").Append(package.Name)
                    .Append(Resources.CommaVersion)
                    .Append(package.Version);
            }

            AppendPackageList(indent, result, addOnsList, Resources.Dependencies);
        }

        return result.ToString();
    }

    /// <summary>
    /// Types without a case here, and a null action, give null, meaning there is no warning.
    /// </summary>
    public static string? GetWarning(this IInstallerAction action, string? indent = null)
    {
        return (action as CreateInstallationAction)?.GetWarning(indent) ??
               (action as RemoveInstallationAction)?.GetWarning(indent) ??
               (action as InstallPackagesAction)?.GetWarning(indent) ??
               (action as UninstallPackagesAction)?.GetWarning(indent);
    }

    /// <summary>
    /// As with GetWarning, unlisted types and null give null.
    /// </summary>
    public static string? GetAdditionalInfo(this IInstallerAction action, string? indent = null)
    {
        return (action as CreateInstallationAction)?.GetAdditionalInfo(indent) ??
               (action as RemoveInstallationAction)?.GetAdditionalInfo(indent) ??
               (action as InstallPackagesAction)?.GetAdditionalInfo(indent) ??
               (action as UninstallPackagesAction)?.GetAdditionalInfo(indent);
    }

    public static string? GetWarning(this CreateInstallationAction action, string? indent = null)
    {
        return null;
    }

    public static string? GetWarning(this RemoveInstallationAction action, string? indent = null)
    {
        return null;
    }

    public static string? GetWarning(this InstallPackagesAction action, string? indent = null)
    {
        var result = new StringBuilder();

        if (action.Packages?.Count > 0)
        {
            // Only required packages count here; optional missing packages are reported by
            // GetAdditionalInfo instead.
            List<PackageInfo> missingPackages = action.Packages.Where(p =>
                p.Status.Availability == PackageAvailability.Missing && !p.Status.IsOptional).ToList();
            if (missingPackages.Count > 0)
            {
                result.AppendLine(Resources.FollowingPackagesCouldNotBeFound + Environment.NewLine +
                                  Resources.PleaseTakeNoteAndInstallThemManually);
                AppendPackageList(indent, result, missingPackages);
                // Reported packages are removed from the action, so the 64-bit check below does
                // not report them a second time.
                action.RemoveAffectedPackages(missingPackages);
            }

            if (action.Requires64Bit)
            {
                // This reads action.Packages after the missing packages were removed.
                List<PackageInfo> nonCompatiblePackages = action.Packages.Where(p => !p.Status.Is64BitCompatible)
                                                                .ToList();
                if (nonCompatiblePackages.Count > 0)
                {
                    action.RemoveAffectedPackages(nonCompatiblePackages);
                    // A blank line separates the two sections when both are present.
                    if (result.Length > 0)
                    {
                        result.AppendLine().AppendLine();
                    }

                    result.AppendLine(Resources.FollowingPackagesAreNot64BitCompatible);
                    AppendPackageList(indent, result, nonCompatiblePackages);
                }
            }
        }

        // Null tells callers there is nothing to warn about.
        return result.Length > 0 ? result.ToString() : null;
    }

    /// <summary>
    /// Callers pass lists built from a non-null Packages collection, which the null-forgiving
    /// access relies on. Each package is removed once by equality.
    /// </summary>
    private static void RemoveAffectedPackages(this InstallPackagesAction action, List<PackageInfo>? affectedPackages)
    {
        if (affectedPackages is null)
        {
            return;
        }

        foreach (PackageInfo package in affectedPackages)
        {
            action.Packages!.Remove(package);
        }
    }

    public static string? GetWarning(this UninstallPackagesAction action, string? indent = null)
    {
        return null;
    }

    /// <summary>
    /// A heading is written only when it is given and the list is not empty, with a blank line
    /// before it. Without a heading, entries follow the existing text directly.
    /// </summary>
    private static void AppendPackageList(string? indent, StringBuilder sb, List<PackageInfo> list,
        string? name = null)
    {
        if (list.Count > 0 && name != null)
        {
            sb.AppendLine().AppendLine();
            sb.Append(indent).Append(INDENT).Append($"{name}");
        }

        foreach (PackageInfo package in list)
        {
            sb.AppendLine().Append(indent).Append(INDENT).Append("- ").Append(package.Name)
                .Append(Resources.CommaVersion)
                .Append(package.Version);
            // The path is appended in parentheses only when it is not blank.
            if (!string.IsNullOrWhiteSpace(package.Path))
            {
                sb.Append(" ('").Append(package.Path).Append("')");
            }
        }
    }

    /// <summary>
    /// Writes "name=value". A null value appends nothing after the equals sign.
    /// </summary>
    private static StringBuilder AppendValue(this StringBuilder sb, string? name, object? value)
    {
        return sb.Append(name).Append('=').Append(value);
    }

    public static string? GetAdditionalInfo(this CreateInstallationAction action, string? indent = null)
    {
        return null;
    }

    public static string? GetAdditionalInfo(this UninstallPackagesAction action, string? indent = null)
    {
        return null;
    }

    public static string? GetAdditionalInfo(this InstallPackagesAction action, string? indent = null)
    {
        // Selects optional packages that are missing. A null Packages collection gives an empty
        // list, so the method returns null.
        List<PackageInfo> missingPackages = action.Packages?.Where(x =>
            x.Status.IsOptional && x.Status.Availability == PackageAvailability.Missing).ToList() ??
                                            new List<PackageInfo>();
        if (missingPackages.Count > 0)
        {
            var result = new StringBuilder();
            result.AppendLine(Resources.FollowingOptionalPackagesCouldNotBeFound);
            AppendPackageList(indent, result, missingPackages);
            // Removing the reported packages makes later GetInfoText calls leave them out of the
            // "not available" section.
            action.RemoveAffectedPackages(missingPackages);
            return result.ToString();
        }

        return null;
    }

    public static string? GetAdditionalInfo(this RemoveInstallationAction action, string? indent = null)
    {
        return null;
    }
}
