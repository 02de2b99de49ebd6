using ELREVIA.Installer.Services;

namespace ELREVIA.Installer
{
  public static class CustomizationExtensions
  {
    /// <summary>
    /// Tries to get a value for the given key.
    /// </summary>
    /// <typeparam name="T">The type to convert to.</typeparam>
    /// <param name="customization">The customization.</param>
    /// <param name="section">The customization section.</param>
    /// <param name="name">The customization value name.</param>
    /// <param name="value">The result value.</param>
    /// <returns>A value indicating whether the method succeeds in returning a value.</returns>
    public static bool TryGetValue<T>(this ICustomization customization, string section, string name, out T value)
    {
      // Any missing key or failed cast yields false with value left at default.
      value = default;
      if (customization.HasValue(section, name))
      {
        try
        {
          // A direct cast, so stored values of another type, for example a string "true" for a
          // bool, fail and report false.
          value = (T)customization.GetValue(section, name);
          return true;
        }
#pragma warning disable S108
        catch
        {
        }
#pragma warning restore S108
      }

      return false;
    }

    /// <summary>
    /// Gets whether the flag <paramref name="name"/> in <paramref name="section"/> is present, and has the value <c>true</c>.
    /// </summary>
    /// <param name="customization">The customization.</param>
    /// <param name="section">The section to check in.</param>
    /// <param name="name">The name of the flag.</param>
    /// <returns>Whether the flag <paramref name="name"/> in <paramref name="section"/> is present, and has the value <c>true</c>.</returns>
    public static bool IsFlagSet(this ICustomization customization, string section, string name)
    {
      if (customization.TryGetValue<bool>(section, name, out var value))
      {
        return value;
      }

      return false;
    }
  }
}
