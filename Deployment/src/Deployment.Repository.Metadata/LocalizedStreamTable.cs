using System.Globalization;

namespace Deployment.Repository.Metadata;

/// <summary>
/// A document with translations by culture name; opening falls back through parent cultures to the neutral
/// document, and without one to any translation.
/// </summary>
public class LocalizedStreamTable
{
    private readonly byte[]? _neutral;
    private readonly IDictionary<string, byte[]> _localized;

    public LocalizedStreamTable(byte[]? neutral, IDictionary<string, byte[]> localized)
    {
        _neutral = neutral;
        _localized = localized;
    }

    /// <summary>
    /// Opens the document for the current UI culture (a read-only, seekable stream).
    /// </summary>
    public Stream OpenLocalized() =>
        new MemoryStream(LocalizedLookup.Find(_localized, CultureInfo.CurrentUICulture) ?? _neutral ?? _localized.Values.First(), false);
}
