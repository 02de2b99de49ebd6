namespace Deployment.Repository.Package;

/// <summary>
/// Identifies a package by GUID, by a text id (Id2), or both. Equal when both parts are equal (Id2 ordinal).
/// </summary>
public class PackageKey
{
    public Guid? Id { get; set; }

    public string? Id2 { get; set; }

    public override bool Equals(object? obj) => obj is PackageKey other && Id == other.Id && Id2 == other.Id2;

    public override int GetHashCode() => HashCode.Combine(Id, Id2);

    /// <summary>
    /// "guid;id2", or the one part that is set.
    /// </summary>
    public override string ToString() =>
        Id.HasValue && Id2 != null ? $"{Id};{Id2}" : Id?.ToString() ?? Id2 ?? "";
}
