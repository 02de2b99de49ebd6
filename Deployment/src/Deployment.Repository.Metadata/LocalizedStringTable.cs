using System.Globalization;

namespace Deployment.Repository.Metadata;

/// <summary>
/// A text with translations by culture name ("de", "zh-CHS"); lookups fall back through parent cultures to
/// the neutral text.
/// </summary>
public class LocalizedStringTable
{
    private readonly IDictionary<string, string> _localized;

    public LocalizedStringTable(string neutral, IDictionary<string, string>? localized = null)
    {
        Neutral = neutral;
        _localized = localized ?? new Dictionary<string, string>();
    }

    public string Neutral { get; }

    /// <summary>
    /// The text for the current UI culture.
    /// </summary>
    public string Localized => GetLocalized(CultureInfo.CurrentUICulture);

    public string GetLocalized(CultureInfo culture) => LocalizedLookup.Find(_localized, culture) ?? Neutral;
}

internal static class LocalizedLookup
{
    public static T? Find<T>(IDictionary<string, T> entries, CultureInfo culture) where T : class
    {
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
        {
            var match = entries.FirstOrDefault(e => string.Equals(e.Key, c.Name, StringComparison.OrdinalIgnoreCase));
            if (match.Value != null)
            {
                return match.Value;
            }
        }
        return null;
    }
}
