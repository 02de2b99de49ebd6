using NuGet.Versioning;

namespace Deployment.Repository.Versioning;

/// <summary>
/// A package version: up to four numbers, an optional SemVer release label and build metadata
/// ("3.5.20.10", "1.2.0-beta.2+abc"). <see cref="object.ToString"/> gives the text as it was parsed (without
/// metadata); comparison, equality and the operators are NuGet's (metadata ignored, 4.6.0 equals 4.6.0.0).
/// </summary>
[Newtonsoft.Json.JsonConverter(typeof(SemanticVersionConverter))]
public class SemanticVersion : NuGetVersion
{
    /// <exception cref="ArgumentException">The text is not a version.</exception>
    public SemanticVersion(string version) : base(version)
    {
    }

    private SemanticVersion(NuGetVersion version)
        : base(version.Version, version.ReleaseLabels, version.Metadata, version.OriginalVersion)
    {
    }

    public static bool TryParse(string value, out SemanticVersion version)
    {
        version = NuGetVersion.TryParse(value, out var parsed) ? new SemanticVersion(parsed) : null;
        return version != null;
    }
}
