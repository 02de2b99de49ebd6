using Deployment.Common;

namespace Deployment.Repository.Setup;

/// <summary>
/// Ordering and identity of setups. Keys order by product, bitness, then generation (numerically where it
/// reads as a number); versions by <see cref="SetupVersion.CompareTo(SetupVersion)"/>.
/// </summary>
public class SetupHandler : IArtifactHandler<SetupKey, SetupVersion>
{
    /// <summary>
    /// A handler without an environment, for comparisons.
    /// </summary>
    public static SetupHandler Bare { get; } = new(null);

    public SetupHandler(IEnvironment? environment)
    {
        // Setups are compared only; nothing here does I/O through the environment.
    }

    public IComparer<SetupKey> KeyComparer { get; } = Comparer<SetupKey>.Create(CompareKeys);

    public IComparer<SetupVersion> VersionComparer { get; } = Comparer<SetupVersion>.Default;

    private static int CompareKeys(SetupKey? x, SetupKey? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        var result = string.CompareOrdinal(x.Product, y.Product);
        if (result == 0) result = x.Bit.CompareTo(y.Bit);
        if (result == 0 && x.GenerationNumber() is { } xGeneration && y.GenerationNumber() is { } yGeneration)
        {
            result = xGeneration.CompareTo(yGeneration);
        }
        return result != 0 ? result : string.CompareOrdinal(x.Generation, y.Generation);
    }
}
