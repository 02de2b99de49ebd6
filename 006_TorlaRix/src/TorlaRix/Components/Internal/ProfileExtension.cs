/*
 * Holds an originator string, a plug-in GUID and a version for a plug-in's profile extension. Only
 * the three-argument constructor sets them, and they are read back through get-only properties.
 */
using System;

namespace TorlaRix.Components.Internal
{
  /// <summary>
  /// Represents an extension of a profile for a plug-in.
  /// </summary>
  [Serializable]
  public class ProfileExtension
  {
    public ProfileExtension()
    { }

    public ProfileExtension(string stOriginator, Guid plugInGuid, Version version)
    {
      _stOriginator = stOriginator;
      _plugInGuid = plugInGuid;
      _version = version;
    }

    public string Originator
    {
      get { return _stOriginator; }
    }

    public Guid PlugInGuid
    {
      get { return _plugInGuid; }
    }

    public Version Version
    {
      get { return _version; }
    }

    private string _stOriginator;
    private Guid _plugInGuid;
    private Version _version;
  }
}
