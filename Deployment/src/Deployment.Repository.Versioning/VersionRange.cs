namespace Deployment.Repository.Versioning;

/// <summary>
/// An inclusive range of versions; a null bound is open. A single version is the range (v, v).
/// </summary>
public class VersionRange<TVersion>
{
    public VersionRange(TVersion? minimum, TVersion? maximum, IComparer<TVersion> comparer)
    {
        Minimum = minimum;
        Maximum = maximum;
        Comparer = comparer;
    }

    public TVersion? Minimum { get; }

    public TVersion? Maximum { get; }

    public IComparer<TVersion> Comparer { get; }

    public bool Contains(TVersion version) =>
        (Minimum is null || Comparer.Compare(version, Minimum) >= 0) &&
        (Maximum is null || Comparer.Compare(version, Maximum) <= 0);

    /// <summary>
    /// "[minimum, maximum]" with an empty side for an open bound.
    /// </summary>
    public override string ToString() => $"[{Minimum}, {Maximum}]";
}
