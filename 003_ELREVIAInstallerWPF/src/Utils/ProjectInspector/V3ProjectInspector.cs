/*
 * Inspects a v3 project file or a zipped project archive. The constructor opens and loads the
 * project once and keeps only its inspection data. GetMatchingInstallations and GetProfile7 reopen
 * and reload the file on every call. When inspection data exists, it goes to the base class
 * matching, which prefers installations offering the project's profile. Otherwise, the project's
 * missing-type list goes to a local overload that records missing packages and filters by
 * installation directory only.
 */
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Deployment.Repository;
using Deployment.Repository.Package;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TorlaRix.Components;
using ValreFen.Utilities;
using ValreFen.Utilities.Components;

namespace ELREVIA.Installer.WPF.Utils.ProjectInspector;

public class V3ProjectInspector : ProjectInspector
{
    /// <summary>
    /// Compared case-insensitively against the project path's extension.
    /// </summary>
    private const string ProjectArchive = ".projectarchive";

    private readonly string _project;
    private readonly ProjectInspectionData? _projectInspectionData;

    public V3ProjectInspector(IInstallerService installer, ICustomization customization, string project) : base(customization, installer)
    {
        _project = project;
        // The stream and loaded project are disposed when the constructor returns.
        using var stream = GetProjectStream();
        using var v3Project = new V3Project(stream, true);
        v3Project.Load();
        _projectInspectionData = v3Project.GetProjectInspectionData();
    }

    public override IEnumerable<Installation> GetMatchingInstallations(IEnumerable<Installation> localInstallations, bool ignoreEssentials, bool considerProfile7)
    {
        using var stream = GetProjectStream();
        using var v3Project = new V3Project(stream, true);
        
        v3Project.Load();

        // Read on every call, even when it ends up unused.
        var profile7 = v3Project.GetProfile7();
        
        if (_projectInspectionData != null)
        {
            // Profile7 is passed as the forced version name only when the caller asks and the
            // customization defines the key; otherwise null is passed.
            return MatchingInstallations(_projectInspectionData, localInstallations, ignoreEssentials, considerProfile7 && Customization.HasValue("App", "OpenProjectConsiderStorageProfile") ? profile7 : null);    
        }
    
        // Used only when the project carried no inspection data.
        var missingTypes = v3Project.GetMissingTypes();
    
        return MatchingInstallations(missingTypes, localInstallations, ignoreEssentials, considerProfile7 && Customization.HasValue("App", "OpenProjectConsiderStorageProfile") ? profile7 : null);
    }

    public override string GetProfile()
    {
        try
        {
            if (_projectInspectionData != null)
            {
                // This can still return null when the data has no profile name.
                return _projectInspectionData.ProfileName;
            }

            return "";
        }
        catch
        {
            return "";
        }
    }

    public override string GetProfile7()
    {
        using var stream = GetProjectStream();
        using var v3Project = new V3Project(stream, true);
        
        v3Project.Load();

        return v3Project.GetProfile7();
    }


    /// <summary>
    /// Returns a stream to access the Project-Metadata
    /// </summary>
    /// <returns>Readable Stream of the projectmetadata</returns>
    private Stream GetProjectStream()
    {
        Stream stream;
        var extension = Path.GetExtension(_project);
        if (extension.Equals(ProjectArchive, System.StringComparison.InvariantCultureIgnoreCase))  // The jobserver provides a ".projectarchive" on HandleMissingLibs
        {
            using var fileStream = new FileStream(_project, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var zipArchive = new ZipArchive(fileStream);
            
            // First throws InvalidOperationException when no entry name ends with "project".
            var entry = zipArchive.Entries.First(entry => entry.Name.EndsWith("project")); //entries are: {*.packagecontents, *.project}
            using var zipStream = entry.Open(); // Redirect to .project in Archive and copy 
            // The entry is copied to memory because the zip archive and file stream are disposed
            // when this method returns. Position is reset to 0 so the copy reads from its start.
            stream = new MemoryStream();
            zipStream.CopyTo(stream);
            stream.Position = 0;
            zipStream.Close();
        }
        else
        {
            // The caller owns the returned stream and must dispose it.
            stream = new FileStream(_project, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

        return stream;
    }


    /// <summary>
    /// Counterpart of the base matching for raw missing-type records. It fills MissingPackages and
    /// returns installations whose root directory matches, without preferring any profile.
    /// </summary>
    private IEnumerable<Installation> MatchingInstallations(IEnumerable<MissingTypeInformation2> missingTypes, IEnumerable<Installation> localInstallations, bool ignoreEssentials, string forceVersionName)
    {
        var ignorableTypes = new List<IgnorableGuidAndVersion>();
        var customEssentialsVersion = GetCustomEssentialsVersionParser(forceVersionName);
        
        foreach (var missing in missingTypes)
        {
            if (!string.IsNullOrEmpty(missing.OwningPackageName))
            {
                // A package with the same id and version is recorded only once across calls.
                if (!MissingPackages.Any(x => x.Version == missing.OwningPackageVersion && x.Key.Id.Equals(missing.OwningPackageId)))
                {
                    MissingPackages.Add(new ArtifactId<PackageKey, System.Version>(new PackageKey { Id = missing.OwningPackageId }, missing.OwningPackageVersion));
                }
            }

            // With a forced name and a custom parser, the parser maps that name. Otherwise the
            // plugin version text is parsed again.
            var lowestMatchingPluginVersion = customEssentialsVersion(missing.PlugInVersion.ToString());

            // When ignoreEssentials is set, types without an owning package are marked ignorable
            // with the parsed lowest version, which may be null. All other types keep their exact
            // plugin version and stay required.
            if (string.IsNullOrEmpty(missing.OwningPackageName) && ignoreEssentials)
            {
                ignorableTypes.Add(new IgnorableGuidAndVersion(missing.MissingTypeGuid, lowestMatchingPluginVersion!, true));
            }
            else
            {
                ignorableTypes.Add(new IgnorableGuidAndVersion(missing.MissingTypeGuid, missing.PlugInVersion, false));
            }
        }

        var matchingInstallations = InstallerService
            .GetMatchingInstallations(ignorableTypes, null);

        // Directories are compared case-insensitively.
        return localInstallations.Where(local => matchingInstallations.Any(match => match.Location.Equals(local.Info.AdditionalRootDirectory, System.StringComparison.InvariantCultureIgnoreCase)));
    }
}
