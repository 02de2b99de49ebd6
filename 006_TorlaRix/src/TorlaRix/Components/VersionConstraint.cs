using System;
using System.Collections.Generic;

namespace TorlaRix.Components
{
  /// <summary>
  /// Base class for more concrete constraint classes.
  /// </summary>
  [Serializable]
  public abstract class VersionConstraint
  {
    protected VersionConstraint()
    {
    }

    /// <summary>
    /// Returns the selected version, or null when none fits.
    /// </summary>
    public abstract Version FindVersionFast(IEnumerable<Version> versions);
    /// <summary>
    /// Selects a version from the specified array.
    /// </summary>
    /// <param name="array">the array with the values.</param>
    /// <returns>null or the selected value.</returns>
    public Version FindVersion(Version[] array)
    {
      return FindVersionFast(array);
    }
  }
}
