using System.Globalization;

namespace ELREVIA.Installer.Resources;

public static class CultureInfoExtensions
{
    /// <summary>
    /// True when the culture is the other culture or one of its specific cultures, e.g. de-AT
    /// matches de.
    /// </summary>
    public static bool Matches(this CultureInfo culture, CultureInfo other)
    {
        for (var current = culture; current != null && !Equals(current, CultureInfo.InvariantCulture); current = current.Parent)
        {
            if (string.Equals(current.Name, other?.Name, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
