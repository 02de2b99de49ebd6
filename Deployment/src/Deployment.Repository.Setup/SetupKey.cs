using System.Text.RegularExpressions;

namespace Deployment.Repository.Setup;

/// <summary>
/// Product, bitness (32 or 64) and generation ("2024", "3.5 SP18") of a setup. Equal when all three are
/// equal (ordinal).
/// </summary>
public class SetupKey : IArtifactIdFormat<SetupVersion>
{
    private static readonly Regex ServicePackGeneration = new(@"^(\d+)\.(\d+) SP(\d+)$");

    public string Product { get; set; }

    public int Bit { get; set; }

    public string Generation { get; set; }

    public override bool Equals(object? obj) =>
        obj is SetupKey other && Product == other.Product && Bit == other.Bit && Generation == other.Generation;

    public override int GetHashCode() => HashCode.Combine(Product, Bit, Generation);

    /// <summary>
    /// The display form "{Product}[ 64] {Generation}.{Patch}.{Hotfix} Build {Build} {Annotation}", with a trailing
    /// blank when there is no annotation. A "a.b SPn" generation prints as "a.b.n.{Patch*10+Hotfix}". Both read back
    /// with the installer's setup id parser.
    /// </summary>
    string IArtifactIdFormat<SetupVersion>.Format(SetupVersion version)
    {
        var bit = Bit == 64 ? " 64" : "";
        var servicePack = ServicePackGeneration.Match(Generation ?? "");
        var numbers = servicePack.Success
            ? $"{servicePack.Groups[1]}.{servicePack.Groups[2]}.{servicePack.Groups[3]}.{version?.Patch * 10 + version?.Hotfix}"
            : $"{Generation}.{version?.Patch}.{version?.Hotfix}";
        return $"{Product}{bit} {numbers} Build {version?.Build} {version?.Annotation}";
    }

    /// <summary>
    /// Generation as a number for ordering: " SP" reads as ".", so "3.5 SP18" is 3.5.18 and "2024" is 2024.0.
    /// </summary>
    internal Version? GenerationNumber()
    {
        var text = Generation?.Replace(" SP", ".");
        if (text != null && !text.Contains('.'))
        {
            text += ".0";
        }
        return Version.TryParse(text, out var number) ? number : null;
    }
}
