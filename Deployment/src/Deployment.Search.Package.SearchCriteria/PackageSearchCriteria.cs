using System.Xml.Linq;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Deployment.Search.Package.SearchCriteria;

/// <summary>
/// Selects packages by id (GUID or Id2), version range, contained plug-ins and the installer version they
/// require. Unset fields do not filter; every set field must match.
/// </summary>
public class PackageSearchCriteria : SearchCriteriaBase, ISearchCriteria<PackageKey, SemanticVersion>
{
    public string? Id { get; set; }

    public VersionRange<SemanticVersion>? VersionRange { get; set; }

    /// <summary>
    /// Each plug-in must be contained in the package.
    /// </summary>
    public List<PackageSearchPlugIn>? PlugIns { get; set; }

    /// <summary>
    /// (null, v) selects packages installable by installer version v; packages that require none match.
    /// </summary>
    public VersionRange<SemanticVersion>? RequiredInstallerVersionRange { get; set; }

    public void MaterializeFromDictionary(IDictionary<string, string> parameters, IArtifactHandler<PackageKey, SemanticVersion> artifactHandler)
    {
        Id = MaterializeFromDictionary(parameters, "id");
        VersionRange = ReadRange(parameters, "minimumVersion", "maximumVersion", artifactHandler);
        RequiredInstallerVersionRange = ReadRange(parameters, "minimumRequiredInstallerVersion", "maximumRequiredInstallerVersion", artifactHandler);
        PlugIns = MaterializeFromDictionary(parameters, "plugIns", json => JsonConvert.DeserializeObject<List<PackageSearchPlugIn>>(json, new VersionConverter()));
    }

    public void SerializeToDictionary(IDictionary<string, string> parameters, IArtifactHandler<PackageKey, SemanticVersion> artifactHandler)
    {
        SerializeToDictionary(parameters, "id", Id);
        SerializeToDictionary(parameters, "minimumVersion", VersionRange?.Minimum?.ToString());
        SerializeToDictionary(parameters, "maximumVersion", VersionRange?.Maximum?.ToString());
        SerializeToDictionary(parameters, "minimumRequiredInstallerVersion", RequiredInstallerVersionRange?.Minimum?.ToString());
        SerializeToDictionary(parameters, "maximumRequiredInstallerVersion", RequiredInstallerVersionRange?.Maximum?.ToString());
        SerializeToDictionary(parameters, "plugIns", PlugIns == null ? null : JsonConvert.SerializeObject(PlugIns, new VersionConverter()));
    }

    /// <summary>
    /// Whether the package matches. Its plug-ins are the manifest's items
    /// Components/Component/Items/PlugIn[@GUID, @Version] with Type[@GUID] children (the plug-in cache's form).
    /// </summary>
    public bool IsMatch(PackageManifest manifest, XDocument manifestXml)
    {
        var key = manifest.Key;
        if (!string.IsNullOrEmpty(Id) && !(Guid.TryParse(Id, out var guid) ? key.Id == guid : string.Equals(key.Id2, Id, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        if (VersionRange != null && !VersionRange.Contains(manifest.Version))
        {
            return false;
        }
        if (RequiredInstallerVersionRange != null && manifest.RequiredInstallerVersion != null &&
            !RequiredInstallerVersionRange.Contains(manifest.RequiredInstallerVersion))
        {
            return false;
        }
        var plugIns = manifestXml.Root?.Element("Components")?.Elements("Component").Elements("Items").Elements("PlugIn").ToList() ?? [];
        return PlugIns == null || PlugIns.All(plugIn => plugIns.Any(plugIn.IsMatch));
    }

    private static VersionRange<SemanticVersion>? ReadRange(IDictionary<string, string> parameters, string minimumKey, string maximumKey,
        IArtifactHandler<PackageKey, SemanticVersion> artifactHandler)
    {
        var minimum = MaterializeFromDictionary(parameters, minimumKey, version => new SemanticVersion(version));
        var maximum = MaterializeFromDictionary(parameters, maximumKey, version => new SemanticVersion(version));
        return minimum == null && maximum == null ? null : new VersionRange<SemanticVersion>(minimum, maximum, artifactHandler.VersionComparer);
    }
}

/// <summary>
/// A plug-in the package must contain: by GUID (unless empty), at least in <see cref="Version"/> (if set), with
/// all of <see cref="Types"/>.
/// </summary>
public class PackageSearchPlugIn
{
    public Guid Guid { get; set; }

    public Version? Version { get; set; }

    public List<PackageSearchType>? Types { get; set; }

    internal bool IsMatch(XElement plugIn) =>
        (Guid == Guid.Empty || Guid.TryParse((string?)plugIn.Attribute("GUID"), out var guid) && guid == Guid) &&
        (Version == null || System.Version.TryParse((string?)plugIn.Attribute("Version"), out var version) && version >= Version) &&
        (Types == null || Types.All(type => plugIn.Elements("Type")
            .Any(element => Guid.TryParse((string?)element.Attribute("GUID"), out var typeGuid) && typeGuid == type.Guid)));
}

/// <summary>
/// A type the plug-in must hold.
/// </summary>
public class PackageSearchType
{
    public Guid Guid { get; set; }
}
