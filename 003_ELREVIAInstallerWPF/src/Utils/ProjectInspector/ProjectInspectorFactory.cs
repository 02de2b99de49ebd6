/*
 * Chooses an inspector type from the extension of a project path. Trailing separators are trimmed
 * first, so "a.fbsproj\" still yields ".fbsproj". Any other extension throws
 * NotSupportedException.
 */
using System;
using ELREVIA.Installer.Services;
using System.Collections.Generic;
using System.IO;

namespace ELREVIA.Installer.WPF.Utils.ProjectInspector;

public class ProjectInspectorFactory
{
    private readonly IInstallerService _installerService;
    private readonly ICustomization _customization;

    /// <summary>
    /// List.Contains compares case-sensitively, so ".FBSPROJ" is not recognised here.
    /// </summary>
    private readonly List<string> _knownFbsExtensions = new(new[] { ".fbsproj", ".fbslib" });
    private readonly List<string> _knownV3Extensions = new(new[] { ".project", ".library", ".projectarchive" });

    public ProjectInspectorFactory(IInstallerService installerService, ICustomization customization)
    {
        _installerService = installerService;
        _customization = customization;
    }


    public ProjectInspector Create(string projectFile)
    {
        var extension = Path.GetExtension(projectFile.TrimEnd(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));

        if (_knownFbsExtensions.Contains(extension))
        {
            return new FbsProjectInspector(projectFile, _customization, _installerService);
        }

        if (_knownV3Extensions.Contains(extension))
        {
            // The V3 constructor takes the installer service first and opens the project
            // immediately, so a missing or unreadable file throws here.
            return new V3ProjectInspector(_installerService, _customization, projectFile);
        }

        throw new NotSupportedException($"'{projectFile}' is not supported.'");
    }
}
