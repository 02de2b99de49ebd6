namespace Deployment.Search;

/// <summary>
/// Helpers for reading and writing criteria fields as dictionary entries.
/// </summary>
public abstract class SearchCriteriaBase
{
    /// <summary>
    /// The value under <paramref name="key"/>, or null when absent.
    /// </summary>
    protected static string? MaterializeFromDictionary(IDictionary<string, string> parameters, string key) =>
        parameters.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// The parsed value under <paramref name="key"/>, or default when absent or empty.
    /// </summary>
    protected static T MaterializeFromDictionary<T>(IDictionary<string, string> parameters, string key, Func<string, T> parse) =>
        MaterializeFromDictionary(parameters, key) is { Length: > 0 } value ? parse(value) : default!;

    /// <summary>
    /// Writes the value; a null value writes nothing.
    /// </summary>
    protected static void SerializeToDictionary(IDictionary<string, string> parameters, string key, string? value)
    {
        if (value != null)
        {
            parameters[key] = value;
        }
    }
}
