/*
 * Reads metadata from a project folder, and each part is read at most once, on first use, through
 * Lazy. Inspection data comes from an XML file named "projectinspectiondata" in the folder or one
 * of its direct subfolders. The profile7 value comes from a binary archive under ".auxiliaries". A
 * missing file or a read or parse failure gives null. GetMatchingInstallations passes the
 * inspection data, and profile7 when enabled, to the base class's shared matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ValreFen.Utilities;
using ValreFen.Utilities.BinaryArchive;
using ValreFen.Utilities.Components;
using ValreFen.Utilities.Json.Converter;
using ValreFen.Utilities.Util;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using Deployment.Repository.Package;
using Version = System.Version;

namespace ELREVIA.Installer.WPF.Utils.ProjectInspector;

public class FbsProjectInspector : ProjectInspector
{
    /// <summary>
    /// Treated as a directory, because it is searched with EnumerateFiles and combined into paths.
    /// </summary>
    private readonly string _projectLocation;

    private Lazy<ProjectInspectionData> _projectInspectionData;
    private Lazy<string> _profile7;

    public FbsProjectInspector(string projectLocation, ICustomization customization, IInstallerService? installerService) : base(customization, installerService)
    {
        _projectLocation = projectLocation;
        
        // Both Lazy values are created here, so the constructor itself reads no files.
        AssignLazyFields();
    }

    private void AssignLazyFields()
    {
        _projectInspectionData = new Lazy<ProjectInspectionData>(() =>
        {
            var options = new EnumerationOptions
            {
                MaxRecursionDepth = 1,
                RecurseSubdirectories = true,
            };

            // MaxRecursionDepth 1 with recursion enabled searches the folder and its direct
            // subfolders, and the first file found is used.
            var inspectionFile = Directory.EnumerateFiles(_projectLocation, "projectinspectiondata", options).FirstOrDefault();

            if (!string.IsNullOrEmpty(inspectionFile))
            {
                try
                {
                    // FileShare.ReadWrite allows opening the file while another process has it
                    // open for writing.
                    using var stream = File.Open(inspectionFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ProjectInspectionData));
                    return (ProjectInspectionData)serializer.Deserialize(stream);
                }
                catch
                {
                    // ignore
                }
            }

            // Reached when no file is found or reading it failed. The base matching then iterates
            // no mandatory types.
            return null;
        });
        
        _profile7 = new Lazy<string>(() =>
        {
            var profile7File = Path.Combine(_projectLocation, ".auxiliaries", "profile7");

            if (File.Exists(profile7File))
            {
                try
                {
                    using var stream = File.Open(profile7File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var reader = new BinaryArchiveReader();
                    return reader.GetProfile7(stream);
                }
                catch
                {
                    // ignore
                }
            }

            return null;
        });
    }


    public override IEnumerable<Installation> GetMatchingInstallations(IEnumerable<Installation> localInstallations, bool ignoreEssentials, bool considerProfile7)
    {
        string profile7 = null; 
        // Profile7 is read only when the caller asks and the customization defines the key.
        // Otherwise it stays null, and the base class falls back to the inspected profile name.
        if (considerProfile7 && Customization.HasValue("App", "OpenProjectConsiderStorageProfile"))
        {
            profile7 = GetProfile7();
        }
        return MatchingInstallations(_projectInspectionData.Value, localInstallations, ignoreEssentials, profile7);
    }

    public override string GetProfile()
    {
        // An empty string is returned both when no data was read and when the data has no profile
        // name.
        if (_projectInspectionData.Value?.ProfileName != null)
        {
            return _projectInspectionData.Value.ProfileName;
        }
        return string.Empty;
    }

    public override string GetProfile7()
    {
        return _profile7.Value;
    }
}
