/*
 * Converts between a setup artifact id and a flat object with public setters, so a JSON serializer
 * can write and read it. FromId copies each key and version field out, and CreateId puts the same
 * fields back into a new SetupId. A round trip gives an id with equal fields.
 */
using Deployment.Repository;
using Deployment.Repository.Setup;

namespace Deployment.Installation.Package;

/// <summary>
/// A setup id as flat settable properties, for settings files (System.Text.Json).
/// </summary>
public class SetupIdSnapshot
{
    public string Product { get; set; }
    public int Bit { get; set; }
    public string Generation { get; set; }
    public int Patch { get; set; }
    public int Hotfix { get; set; }
    public int Build { get; set; }
    /// <summary>
    /// Only the annotation may be null.
    /// </summary>
    public string? Annotation { get; set; }

    public static SetupIdSnapshot FromId(ArtifactId<SetupKey, SetupVersion> id) => new()
    {
        Product = id.Key.Product,
        Bit = id.Key.Bit,
        Generation = id.Key.Generation,
        Patch = id.Version.Patch,
        Hotfix = id.Version.Hotfix,
        Build = id.Version.Build,
        Annotation = id.Version.Annotation,
    };

    /// <summary>
    /// Builds a new key and version on every call, so changes made to this snapshot afterward do
    /// not reach ids already created.
    /// </summary>
    public ArtifactId<SetupKey, SetupVersion> CreateId() => new SetupId(
        new SetupKey { Product = Product, Bit = Bit, Generation = Generation },
        new SetupVersion { Patch = Patch, Hotfix = Hotfix, Build = Build, Annotation = Annotation });
}
