/*
 * Reads a project file, either plain or packed in a .projectarchive zip, and finds which local
 * installations can open it. The constructor loads the project once and keeps its inspection data.
 * GetMatchingInstallations loads the project again to read the profile7 value, and to read its
 * missing types when no inspection data exists. Either path builds a list of type GUIDs with
 * required versions and asks the installer service which installation locations provide them. It
 * then keeps the local installations whose additional root directory equals one of those
 * locations. The inspection-data path also fills PlugInGuidAndVersions and ProfileName, and
 * prefers installations that offer that profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TorlaRix.Components;
using ValreFen.Utilities;
using ValreFen.Utilities.Components;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;

namespace ELREVIA.Installer.WPF.Utils;

public class ProjectInspector
{
    private readonly IInstallerService _installerService;

    private readonly ICustomization _customization;

    private const string ProjectArchive = ".projectarchive";

    private readonly string _project;

    /// <summary>
    /// Null when the project yields no inspection data; GetMatchingInstallations then falls back to
    /// the project's missing types.
    /// </summary>
    private readonly ProjectInspectionData? _projectInspectionData;

    /// <summary>
    /// Assigned only by the inspection-data overload of MatchingInstallations, so it stays null
    /// until GetMatchingInstallations takes that path.
    /// </summary>
    public string ProfileName { get; private set; }

    /// <summary>
    /// Distinct plug-in GUID and version pairs from mandatory types that have an owning package;
    /// each GetMatchingInstallations call appends to it and nothing clears it.
    /// </summary>
    public List<GuidAndVersion> PlugInGuidAndVersions { get; } = new List<GuidAndVersion>();

    public ProjectInspector(IInstallerService installer, ICustomization customization, string project)
    {
        _installerService = installer;
        _customization = customization;
        _project = project;

        using Stream projectStream = GetProjectStream();
        using Project apProject = new Project(projectStream, true);
        // The stream and the project are both disposed when the constructor returns; only the
        // inspection data is kept.
        apProject.Load();
        _projectInspectionData = apProject.GetProjectInspectionData();
    }

    public IEnumerable<Installation> GetMatchingInstallations(IEnumerable<Installation> localInstallations,
        bool ignoreEssentials, bool considerProfile7)
    {
        using var projectStream = GetProjectStream();
        using var project = new Project(projectStream, true);
        project.Load();

        string? profile7 = project.GetProfile7();
        if (_projectInspectionData != null)
        {
            // A profile is forced only when the caller asks for it and the customization defines
            // OpenProjectConsiderStorageProfile. The same key supplies the version function read
            // by GetCustomEssentialsVersionParser.
            return MatchingInstallations(_projectInspectionData, localInstallations, ignoreEssentials,
                considerProfile7 && _customization.HasValue("App", "OpenProjectConsiderStorageProfile")
                    ? profile7
                    : null);
        }

        var missingTypes = project.GetMissingTypes();

        return MatchingInstallations(missingTypes, localInstallations, ignoreEssentials,
            considerProfile7 && _customization.HasValue("App", "OpenProjectConsiderStorageProfile")
                ? profile7
                : null);
    }

    public string GetProfile()
    {
        try
        {
            // Missing inspection data yields an empty string, and so does any exception while
            // reading the profile name.
            if (_projectInspectionData != null) return _projectInspectionData.ProfileName;
            return "";
        }
        catch
        {
            return "";
        }
    }

    private Stream GetProjectStream()
    {
        var extension = Path.GetExtension(_project);
        if (extension.Equals(ProjectArchive, System.StringComparison.InvariantCultureIgnoreCase))
        {
            // The archive's file stream is disposed when this block returns, so the project entry
            // is copied into a MemoryStream and rewound to position 0 before it is handed out. The
            // caller owns and disposes the returned stream.
            using var projectStream = new FileStream(_project, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var archive = new ZipArchive(projectStream);
            // Takes the first entry whose name ends with "project"; if the archive has no such
            // entry, First throws InvalidOperationException.
            var projectEntry = archive.Entries.First(entry => entry.Name.EndsWith("project"));
            using var entryStream = projectEntry.Open();
            var result = new MemoryStream();
            entryStream.CopyTo(result);
            result.Position = 0;
            entryStream.Close();

            return result;
        }

        // FileShare.ReadWrite lets the file be opened while another process holds it open for
        // writing.
        return new FileStream(_project, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
    }

    private IEnumerable<Installation> MatchingInstallations(ProjectInspectionData inspectionData,
        IEnumerable<Installation> localInstallations, bool ignoreEssentials, string forceVersionName)
    {
        var searchedInstallations = new List<IgnorableGuidAndVersion>();

        var customEssentialsVersion = GetCustomEssentialsVersionParser(forceVersionName);

        foreach (var missing in inspectionData.MandatoryTypes)
        {
            // A missing or malformed version leaves currentPluginVersion null.
            Version.TryParse(missing.OwningPluginVersion, out var currentPluginVersion);
            if (missing.OwningPackageName != null && !PlugInGuidAndVersions.Any(x =>
                    x.Version == currentPluginVersion && x.Guid == missing.OwningPluginGuid))
                PlugInGuidAndVersions.Add(new GuidAndVersion(missing.OwningPluginGuid, currentPluginVersion));
            var essentialsOnly = customEssentialsVersion(missing.OwningPluginVersion);
            // Types without an owning package count as essentials. With ignoreEssentials set, they
            // are searched with the essentials version and flagged as ignorable; all other types
            // are searched with their plug-in version.
            if (string.IsNullOrEmpty(missing.OwningPackageName) & ignoreEssentials)
            {
                searchedInstallations.Add(
                    new IgnorableGuidAndVersion(missing.TypeGuid, essentialsOnly, true));
            }
            else
            {
                searchedInstallations.Add(
                    new IgnorableGuidAndVersion(missing.TypeGuid, currentPluginVersion, false));
            }
        }

        ProfileName = string.IsNullOrEmpty(forceVersionName)
            ? inspectionData.ProfileName
            : forceVersionName;
        var matchingTypeInstallations = _installerService.GetMatchingInstallations(searchedInstallations, null);
        // Where is deferred, so these queries run again each time the result is enumerated,
        // including the Any check below.
        var matchingLocalInstantiations = localInstallations.Where(local => matchingTypeInstallations.Any(match =>
            match.Location.Equals(local.Info.AdditionalRootDirectory,
                System.StringComparison.InvariantCultureIgnoreCase)));
        var matchingProfiles = matchingLocalInstantiations.Where(inst =>
            inst.GetProfiles().Any(profile =>
                profile.Equals(ProfileName, System.StringComparison.InvariantCultureIgnoreCase)));
        // Prefers installations that offer the project's profile. For example, if two
        // installations match by location and only one lists ProfileName, only that one is
        // returned; if neither lists it, both are returned.
        if (matchingProfiles.Any())
            return matchingProfiles;

        return matchingLocalInstantiations;
    }

    /// <summary>
    /// Same matching without inspection data: it does not fill PlugInGuidAndVersions, set
    /// ProfileName or prefer any profile.
    /// </summary>
    private IEnumerable<Installation> MatchingInstallations(IEnumerable<MissingTypeInformation2> missingTypes,
        IEnumerable<Installation> localInstallations, bool ignoreEssentials, string forceVersionName)
    {
        var searchedInstallations = new List<IgnorableGuidAndVersion>();

        var customEssentialsVersion = GetCustomEssentialsVersionParser(forceVersionName);

        foreach (var missing in missingTypes)
        {
            var essentialsOnly = customEssentialsVersion(missing.PlugInVersion.ToString());
            if (string.IsNullOrEmpty(missing.OwningPackageName) && ignoreEssentials)
            {
                searchedInstallations.Add(new IgnorableGuidAndVersion(missing.MissingTypeGuid, essentialsOnly, true));
            }
            else
            {
                searchedInstallations.Add(
                    new IgnorableGuidAndVersion(missing.MissingTypeGuid, missing.PlugInVersion, false));
            }
        }

        var matchingTypeInstallations = _installerService.GetMatchingInstallations(searchedInstallations, null);
        var matchingInstallations = localInstallations.Where(local => matchingTypeInstallations.Any(match =>
            match.Location.Equals(local.Info.AdditionalRootDirectory,
                System.StringComparison.InvariantCultureIgnoreCase)));
        return matchingInstallations;
    }

    /// <summary>
    /// When a forced profile name and a customization function are both present, that function maps
    /// the profile name to a version for every type. Otherwise the plug-in version string is
    /// parsed, and missing or malformed text yields null.
    /// </summary>
    private Func<string, Version?> GetCustomEssentialsVersionParser(string forceVersionName)
    {
        var customEssentialsVersion = _customization.GetValue("App", "OpenProjectConsiderStorageProfile") as Func<string, Version>;
        // The lambda captures forceVersionName and the customization value read once above, so
        // every type in one MatchingInstallations call uses the same lookup.
        return arg => forceVersionName != null && customEssentialsVersion != null ? customEssentialsVersion(forceVersionName) : Version.TryParse(arg, out var parsed) ? parsed : null;
    }
}
