using Deployment.Repository.Metadata;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package;

/// <summary>
/// A package's catalogue entry: the parts of its manifest needed to list and resolve it without its metadata.
/// </summary>
public class PackageBrowseData : ArtifactBrowseData<PackageKey, SemanticVersion>
{
    public PackageBrowseData(PackageKey key, SemanticVersion version) : base(key, version)
    {
    }

    public LocalizedStringTable? Name { get; set; }
    public LocalizedStringTable? Description { get; set; }
    public LocalizedStringTable? Vendor { get; set; }
    public LocalizedStringTable? Copyright { get; set; }
    public ICollection<string>? Tags { get; set; }
    public SemanticVersion? RequiredInstallerVersion { get; set; }
    public bool Is64BitCompatible { get; set; }
    public SemanticVersion? LanguageModelVersion { get; set; }
    public ICollection<PackageReference>? References { get; set; }
    public ICollection<PackageComponent>? Components { get; set; }
}
