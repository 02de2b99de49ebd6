using NuGet.Versioning;

namespace Deployment.Repository.Versioning;

/// <summary>
/// Orders versions by number, then release label (a pre-release sorts before its release); null sorts first.
/// </summary>
public sealed class SemanticVersionComparer : IComparer<SemanticVersion>
{
    public static SemanticVersionComparer Instance { get; } = new();

    public int Compare(SemanticVersion? x, SemanticVersion? y) => VersionComparer.Default.Compare(x, y);
}
