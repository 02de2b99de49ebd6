namespace Deployment.Repository.Setup;

/// <summary>
/// Patch, hotfix, build and annotation of a setup, ordered in that sequence (annotations ordinal, none first).
/// </summary>
public class SetupVersion : IComparable<SetupVersion>, IComparable
{
    public int Patch { get; set; }

    public int Hotfix { get; set; }

    public int Build { get; set; }

    public string? Annotation { get; set; }

    public int CompareTo(SetupVersion? other)
    {
        if (other is null) return 1;
        var result = Patch.CompareTo(other.Patch);
        if (result == 0) result = Hotfix.CompareTo(other.Hotfix);
        if (result == 0) result = Build.CompareTo(other.Build);
        return result != 0 ? result : string.CompareOrdinal(Annotation ?? "", other.Annotation ?? "");
    }

    int IComparable.CompareTo(object? obj) => CompareTo(obj as SetupVersion);

    public override bool Equals(object? obj) => obj is SetupVersion other && CompareTo(other) == 0;

    public override int GetHashCode() => HashCode.Combine(Patch, Hotfix, Build, Annotation ?? "");

    /// <summary>
    /// "patch.hotfix.build annotation", the form of a setup's version folder (a trailing blank without annotation).
    /// </summary>
    public override string ToString() => $"{Patch}.{Hotfix}.{Build} {Annotation}";

    public static bool operator <(SetupVersion? left, SetupVersion? right) => Comparer<SetupVersion>.Default.Compare(left, right) < 0;

    public static bool operator >(SetupVersion? left, SetupVersion? right) => Comparer<SetupVersion>.Default.Compare(left, right) > 0;
}
