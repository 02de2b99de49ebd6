/*
 * Builds package search criteria from each row, writes them to the dictionary form, reads them
 * into a new object and matches that object against a fixed manifest and manifest XML. Because
 * only the re-read criteria are matched, a field lost in the dictionary form would flip a row's
 * result.
 */
using System.Xml.Linq;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;

namespace ELREVIA.Tests.Search;

public class PackageSearchCriteriaTests
{
    private const string PackageGuid = "6f1c2a3b-0000-4000-8000-000000000001";
    private const string PlugInGuid = "6f1c2a3b-0000-4000-8000-000000000002";
    private const string TypeGuid = "6f1c2a3b-0000-4000-8000-000000000003";

    /// <summary>
    /// Version 1.2.0, required installer 5.0 and the second id "acme.tools" are what the rows test
    /// against.
    /// </summary>
    private static readonly PackageManifest Manifest = new()
    {
        Key = new PackageKey { Id = Guid.Parse(PackageGuid), Id2 = "acme.tools" },
        Version = new SemanticVersion("1.2.0"),
        RequiredInstallerVersion = new SemanticVersion("5.0"),
    };

    private static readonly XDocument ManifestXml = XDocument.Parse($"""
        <Package><Components><Component>
          <Dependencies><MinimumPlugInVersion><PlugIn>{TypeGuid}</PlugIn><Version>1.0</Version></MinimumPlugInVersion></Dependencies>
          <Items><PlugIn GUID="{PlugInGuid}" Version="2.1.0.0"><Type GUID="{TypeGuid}" /></PlugIn></Items>
        </Component></Components></Package>
        """);

    // Each criteria goes through the dictionary form first (command line and log), then selects.
    [Theory]
    [InlineData(PackageGuid, null, null, null, null, null, null, true)]
    [InlineData("ACME.TOOLS", "1.0", "1.2.0.0", null, null, null, null, true)]
    [InlineData("other.tools", null, null, null, null, null, null, false)]
    [InlineData(PackageGuid, "1.2.1", null, null, null, null, null, false)]
    [InlineData(null, null, "1.1.9", null, null, null, null, false)]
    [InlineData(null, null, null, PlugInGuid, "2.0", null, "5.0", true)]
    [InlineData(null, null, null, PlugInGuid, "2.2", null, null, false)]
    [InlineData(null, null, null, null, null, TypeGuid, null, true)]
    [InlineData(null, null, null, TypeGuid, null, null, null, false)]
    [InlineData(null, null, null, null, null, PackageGuid, null, false)]
    [InlineData(null, null, null, null, null, null, "4.9", false)]
    public void CriteriaSelectPackages(string? id, string? minimum, string? maximum, string? plugIn, string? plugInVersion, string? type,
        string? installerVersion, bool expected)
    {
        var criteria = new PackageSearchCriteria
        {
            Id = id,
            VersionRange = (minimum ?? maximum) is null ? null : new(Version(minimum), Version(maximum), PackageHandler.Bare.VersionComparer),
            RequiredInstallerVersionRange = installerVersion is null ? null : new(null, Version(installerVersion), PackageHandler.Bare.VersionComparer),
            PlugIns = (plugIn ?? type) is null ? null : [new PackageSearchPlugIn
            {
                // With only a type given, the plug-in GUID is empty and the row still matches, so
                // the type alone decides.
                Guid = plugIn is null ? Guid.Empty : Guid.Parse(plugIn),
                Version = plugInVersion is null ? null : System.Version.Parse(plugInVersion),
                Types = type is null ? null : [new PackageSearchType { Guid = Guid.Parse(type) }],
            }],
        };
        var parameters = new Dictionary<string, string>();
        criteria.SerializeToDictionary(parameters, PackageHandler.Bare);
        var read = new PackageSearchCriteria();
        // The same handler serialises and reads back, so versions compare with the same comparer
        // on both sides.
        read.MaterializeFromDictionary(parameters, PackageHandler.Bare);

        Assert.Equal(expected, read.IsMatch(Manifest, ManifestXml));
    }

    /// <summary>
    /// A null bound stays null, leaving that side of a range open.
    /// </summary>
    private static SemanticVersion? Version(string? text) => text is null ? null : new SemanticVersion(text);
}
