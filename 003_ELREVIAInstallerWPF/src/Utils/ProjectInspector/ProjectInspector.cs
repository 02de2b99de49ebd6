using System;
using System.Collections.Generic;
using System.Linq;
using ValreFen.Utilities.Components;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Installer.WPF.Dialog;
using Deployment.Repository;
using Deployment.Repository.Package;
using Version = System.Version;

namespace ELREVIA.Installer.WPF.Utils.ProjectInspector;

/// <summary>
/// Base for project inspectors; PlugInGuidAndVersions, MissingPackages and ProfileName are filled
/// as a side effect of matching.
/// </summary>
public abstract class ProjectInspector
{
    protected readonly ICustomization Customization;
    protected readonly IInstallerService InstallerService;

    public List<GuidAndVersion> PlugInGuidAndVersions { get; protected set; } = new();
    public List<ArtifactId<PackageKey, Version>> MissingPackages { get; protected set; } = new();

    public ProjectInspector(ICustomization customization, IInstallerService installerService)
    {
        Customization = customization;
        InstallerService = installerService;
    }

    public string? ProfileName { get; protected set; }

    public abstract IEnumerable<Installation> GetMatchingInstallations(IEnumerable<Installation> localInstallations, bool ignoreEssentials, bool considerProfile7 = false);
    public abstract string GetProfile();
    public abstract string GetProfile7();
    
    /// <summary>
    /// When a forced version name and a custom parser are both present, the parser maps that name
    /// to a version; otherwise the argument is parsed, and missing or malformed text yields null.
    /// </summary>
    protected Func<string?, Version?> GetCustomEssentialsVersionParser(string? forceVersionName)
    {
        Func<string, Version?>? customEssentialsVersion =
            Customization.GetValue("App", "OpenProjectConsiderStorageProfile") as Func<string, Version?>;

        return arg =>
        {
            if (forceVersionName != null && customEssentialsVersion != null)
            {
                return customEssentialsVersion(forceVersionName);
            }

            return Version.TryParse(arg, out var parsed) ? parsed : null;
        };
    }

    /// <summary>
    /// Builds the list of required types and returns local installations that provide them,
    /// preferring those whose profiles include ProfileName.
    /// </summary>
    protected IEnumerable<Installation> MatchingInstallations(ProjectInspectionData? inspectionData, IEnumerable<Installation> localInstallations, bool ignoreEssentials, string forceVersionName)
    {
        var missingTypes = new List<IgnorableGuidAndVersion>();

        var customEssentialsVersion = GetCustomEssentialsVersionParser(forceVersionName);

        foreach (var missing in inspectionData?.MandatoryTypes?? Array.Empty<ProjectInspectionDetail>())
        {
            // A missing or malformed version leaves currentPluginVersion null.
            Version.TryParse(missing.OwningPluginVersion, out var currentPluginVersion);

            if (missing.OwningPackageName != null)
            {
                // Deduplicates plugins by GUID and version, so repeated calls do not grow the
                // list.
                if (!PlugInGuidAndVersions.Any(x => x.Version == currentPluginVersion && x.Guid == missing.OwningPluginGuid))
                {
                    PlugInGuidAndVersions.Add(new GuidAndVersion(missing.OwningPluginGuid, currentPluginVersion!));
                }
            }

            var lowestMatchingPluginVersion = customEssentialsVersion(missing.OwningPluginVersion);
            
            // Only types without an owning package can be marked ignorable, and only when
            // ignoreEssentials is set.
            if (string.IsNullOrEmpty(missing.OwningPackageName) && ignoreEssentials)
            {
                missingTypes.Add(new IgnorableGuidAndVersion(missing.TypeGuid, lowestMatchingPluginVersion!, true));
            } 
            else
            {
                missingTypes.Add(new IgnorableGuidAndVersion(missing.TypeGuid, currentPluginVersion!, false));
            }
        }

        // IF we are forcing a version by name (i.e. our GUIDs are likely from including DevSuite), we need to fall back to using the name as the version
        ProfileName = !string.IsNullOrEmpty(forceVersionName) ? forceVersionName : inspectionData?.ProfileName;
        var matchingTypeInstallations = InstallerService
            .GetMatchingInstallations(missingTypes, null);

        // As V3ProjectInspector isn't checking against symbol versions of the device, we need to check if the versions that we discovered actually match the profiles version
        var result = localInstallations.Where(local => matchingTypeInstallations.Any(match => match.Location.Equals(local.Info.AdditionalRootDirectory, StringComparison.InvariantCultureIgnoreCase)));
        // Profile names are compared case-insensitively; if no installation matches the profile
        // exactly, every type-matching installation is returned.
        var exact = result.Where(inst => inst.GetProfiles().Any(profile => profile.Equals(ProfileName, StringComparison.InvariantCultureIgnoreCase)));

        if (exact.Any())
        {
            return exact;
        }

        return result;
    }
}
