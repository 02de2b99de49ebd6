using Deployment.Repository.Metadata;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;

namespace Deployment.Repository.Package.Metadata;

/// <summary>
/// The parts of a package manifest (manifest.xml) the installer reads.
/// </summary>
public class PackageManifest
{
    public PackageKey Key { get; set; }
    public SemanticVersion Version { get; set; }
    public LocalizedStringTable? Name { get; set; }
    public LocalizedStringTable? Description { get; set; }
    public LocalizedStringTable? Vendor { get; set; }
    public LocalizedStringTable? Copyright { get; set; }
    public SemanticVersion? RequiredInstallerVersion { get; set; }
    public ICollection<PackageReference>? References { get; set; }
    public ICollection<PackageComponent>? Components { get; set; }
}

/// <summary>
/// A dependency on another package in an inclusive version range; a null bound is open.
/// </summary>
public class PackageReference
{
    public PackageKey Key { get; set; }
    public SemanticVersion? MinimumVersion { get; set; }
    public SemanticVersion? MaximumVersion { get; set; }
    public bool Optional { get; set; }
}

/// <summary>
/// One installable part of a package and what it needs on the target.
/// </summary>
public class PackageComponent
{
    public ICollection<PackageDependency>? Dependencies { get; set; }
}

/// <summary>
/// Base of the requirements a component places on the target installation.
/// </summary>
public abstract class PackageDependency
{
}

/// <summary>
/// The plug-in must be present in this version or higher.
/// </summary>
public class MinimumPlugInVersionDependency : PackageDependency
{
    public Guid PlugIn { get; set; }
    public SemanticVersion Version { get; set; }
}

/// <summary>
/// The plug-in must be present in this version or lower.
/// </summary>
public class MaximumPlugInVersionDependency : PackageDependency
{
    public Guid PlugIn { get; set; }
    public SemanticVersion Version { get; set; }
}

/// <summary>
/// A minimum profile requirement; the installer does not evaluate it.
/// </summary>
public class MinimumProfileDependency : PackageDependency
{
}

/// <summary>
/// The package signer's certificate (DER), the timestamp authority's certificate (DER) and the RFC 3161
/// timestamp response.
/// </summary>
public class CertificateInfo
{
    public byte[]? Certificate { get; set; }
    public byte[]? TsaCertificate { get; set; }
    public byte[]? TsaTimestamp { get; set; }
}
