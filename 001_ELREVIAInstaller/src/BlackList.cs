/*
 * Decides whether a package, identified by its Guid and four-part version, is blacklisted for an
 * installation, using a version-bounded list, an any-version list and conditional entries. Load
 * parses an XML file and adds its entries to the same lists that hold the built-in entries, so
 * file entries apply only once Load has run. A conditional entry can require a plug-in installed
 * in a matching version, looked up in a PlugInCache, or a sandbox installation. Besides its return
 * value, IsBlacklisted reports through out parameters whether installation should be prevented and
 * whether a sandbox condition was involved.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Xml;

using TorlaRix;

using ELREVIA.Installer.Models;
using ELREVIA.Installer.Utils;

using Deployment.Repository.Versioning;

#pragma warning disable SA1402

namespace ELREVIA.Installer
{
  /// <summary>
  /// The three lists are filled by field initializers and then appended to by Load; nothing clears
  /// them, so calling Load twice adds the same entries twice.
  /// </summary>
  [ExcludeFromCodeCoverage]
  public class BlackList
  {
    private readonly List<Tuple<Guid, Version>> _blacklist = new List<Tuple<Guid, Version>>()
    {
      new Tuple<Guid, Version>(new Guid("84596bd4-1a0d-4439-b878-05e5cf8cc0d1"), new Version("255.255.255.255")), //Device Dashing
      new Tuple<Guid, Version>(new Guid("1f85a88a-e2a5-4a50-82fb-9e1feef8e653"), new Version("255.255.255.255")),  //Device Rotating
    };

    /// <summary>
    /// Ids of packages which are blacklisted regardless of their version.
    /// </summary>
    private readonly List<Guid> _anyBlackList = new List<Guid>();

    /// <summary>
    /// Entries evaluated together with their conditions; each built-in entry mirrors a bound in
    /// _blacklist, applies only through its sandbox condition and carries PreventInstallation true.
    /// </summary>
    private readonly List<BlackListEntry<Guid>> _listGuidAndVersion = new()
    {
      //Device Dashing -> Device Pendeln
      new BlackListEntry<Guid>(new Guid("84596bd4-1a0d-4439-b878-05e5cf8cc0d1"), new Version("255.255.255.255"), true) {
        Conditions = new List<BlackListEntry<Guid>.Condition>
        {
          new BlackListEntry<Guid>.IsSandboxCondition(isSandbox: true),
        },
      },
      //Device Rotating -> Device Drehen
      new BlackListEntry<Guid>(new Guid("1f85a88a-e2a5-4a50-82fb-9e1feef8e653"), new Version("255.255.255.255"), true) {
        Conditions = new List<BlackListEntry<Guid>.Condition>
        {
          new BlackListEntry<Guid>.IsSandboxCondition(isSandbox: true),
        },
      },
    };

    /// <summary>
    /// Determine if the given pacakge information is black listed for this installation.
    /// </summary>
    /// <param name="packageInfo">The packageinfo to check for blacklist entries.</param>
    /// <param name="plugInCache">Installation's already installed plugins to check against for blacklist entries.</param>
    /// <param name="isSandboxInstallation">True, if this installation is meant to be a temporary sandbox installation, that usually gets removed after the operation is complete</param>
    /// <param name="preventInstallation">The CY installation for <paramref name="packageInfo"/> should be blocked.</param>
    /// <param name="blockedBecauseBlacklistInSandbox">True, if listing will be blocked becaue of a specific matcher for sandbox installations and the requested installation is really a sandbox installation.</param>
    /// <returns>True, when a blacklist matches, otherwise False.</returns>
    public bool IsBlacklisted(PackageInfo packageInfo, PlugInCache plugInCache, bool isSandboxInstallation, out bool preventInstallation, out bool blockedBecauseBlacklistInSandbox)
    {
      // The out parameters start false, so every early return reports neither prevention nor
      // sandbox involvement.
      bool isSandBoxBlackList = false;
      blockedBecauseBlacklistInSandbox = isSandBoxBlackList;
      preventInstallation = false;

      // A package key without an Id cannot match any entry, since all entries are keyed by Guid.
      if (!packageInfo.Key.Id.HasValue)
      {
        return false;
      }

      Guid pkgId = packageInfo.Key.Id.Value;
      var pkgVersion = new Version(packageInfo.Version.Major, packageInfo.Version.Minor, packageInfo.Version.Patch, packageInfo.Version.Revision);

      // Step 1: a) If it does not exist in the list, only check the list of ids blacklisted for any version,
      //         b) but when it exists, also check if the version of this PackageInfo is actually below the specified maxVersion to prevent installing it
      if ((_blacklist.Count == 0 ||
          !_blacklist.Any(p => (p.Item1 == pkgId) && (pkgVersion < p.Item2))) &&
          !_listGuidAndVersion.Any(p => p.Key == pkgId && p.VersionOlderThan == null && p.Conditions != null && p.Conditions.OfType<BlackListEntry<Guid>.PlugInCondition>().Any()))
      {
        // No bounded or plugin-conditioned entry applies, so only the any-version list can still block the package.
        return this.BlackListContains(pkgId);
      }

      /* Note: Do not filter on version since we want to match versions that are explicitly not blacklisted */
      var blackListedPlugInEntry = this._listGuidAndVersion.FirstOrDefault(r =>
        r.Key == pkgId && this.MatchBlackListConditions(r, plugInCache, isSandboxInstallation, out isSandBoxBlackList));

      // The flag comes from the last entry whose conditions were evaluated: the matched entry, or
      // the last entry with this id when none matched. It is true whenever that entry has a
      // sandbox condition, even for a non-sandbox installation where that entry did not match.
      blockedBecauseBlacklistInSandbox = isSandBoxBlackList;

      // No entry's conditions hold, e.g. a built-in sandbox entry checked for a non-sandbox
      // installation, so only the any-version list decides.
      if (blackListedPlugInEntry == null)
      {
        return this.BlackListContains(pkgId);
      }
      else
      {
        // Matched through an entry without conditions or through a satisfied plug-in condition, so
        // the package is reported as blacklisted.
        if (!isSandBoxBlackList)
        {
          // PreventInstallation comes from the first version-bounded entry whose bound exceeds the
          // package version, which need not be the entry that matched; a package matched only by
          // versionless entries keeps preventInstallation false.
          BlackListEntry<Guid> bestBlackListedPlugInEntry = this._listGuidAndVersion.FirstOrDefault(p =>
            p.Key == pkgId && p.VersionOlderThan != null && pkgVersion < p.VersionOlderThan);
          if (bestBlackListedPlugInEntry != null)
          {
            preventInstallation = bestBlackListedPlugInEntry.PreventInstallation;
          }

          return true;
        }
        else
        {
          // retrieve the information if the CY installation should be blocked / black listed in this sandbox - if it is not a sandbox the package should be able to get installed
          preventInstallation = blackListedPlugInEntry.PreventInstallation;

          // In a sandbox the match is signalled only through the out parameters, and the return
          // value is true only for ids on the any-version list. Example: a built-in entry with a
          // sandbox installation and no loaded file gives preventInstallation true,
          // blockedBecauseBlacklistInSandbox true and a return of false.
          return this.BlackListContains(pkgId);
        }
      }
    }

    /// <summary>
    /// Ids blacklisted for every version, added by Load from entries whose VersionOlderThan is null
    /// and that have no plug-in condition.
    /// </summary>
    private bool BlackListContains(Guid id)
    {
      return this._anyBlackList.Any() && this._anyBlackList.Contains(id);
    }

    /// <summary>
    /// Loads blacklist data from a given plugin directory.
    /// </summary>
    /// <param name="blacklistFile">The blacklist file.</param>
    public void Load(string blacklistFile)
    {
      // The file is opened for reading with FileShare.Read; the next line sets XmlResolver to null
      // so no external resources are resolved while parsing.
      XmlTextReader reader = new XmlTextReader(File.Open(blacklistFile, FileMode.Open, FileAccess.Read, FileShare.Read));
      reader.XmlResolver = null;
      Guid idEntry = Guid.Empty;
      Version defaultVersion = new Version(0, 0, 0, 0);
      Version versionEntry = defaultVersion;
      List<BlackListEntry<Guid>.Condition> conditions = new List<BlackListEntry<Guid>.Condition>();
      bool bPreventInstallationLocal = false;
      bool advanced = false;
      // Reading element content or a whole Condition moves the reader onto the next node; advanced
      // records that, so the node is processed without another Read, which would skip it.
      while (advanced || reader.Read())
      {
        advanced = false;
        switch (reader.NodeType)
        {
          case XmlNodeType.Element:
            int line = reader.LineNumber;
            int position = reader.LinePosition;
            HandleElement(reader, ref idEntry, ref versionEntry, ref bPreventInstallationLocal, conditions);
            // Progress is detected by a change of line or column, because the handlers do not
            // report whether they consumed the element.
            advanced = reader.LineNumber != line || reader.LinePosition != position;

            break;

          case XmlNodeType.EndElement:
            HandleEndElement(reader, defaultVersion, ref idEntry, ref versionEntry, ref bPreventInstallationLocal, conditions);
            break;
        }
      }

      reader.Close();
    }

    /// <summary>
    /// Copies values of known child elements into the caller's entry state; unknown names leave the
    /// reader where it is.
    /// </summary>
    private void HandleElement(XmlTextReader reader, ref Guid idEntry, ref Version versionEntry, ref bool bPreventInstallationLocal, List<BlackListEntry<Guid>.Condition> conditions)
    {
      if (reader.Name.Equals("PackageGuid", StringComparison.OrdinalIgnoreCase))
      {
        // A malformed Guid makes the Guid constructor throw, which ends Load.
        idEntry = new Guid(reader.ReadElementContentAsString());
      }
      else if (reader.Name.Equals("VersionOlderThan", StringComparison.OrdinalIgnoreCase))
      {
        string strVersion = reader.ReadElementContentAsString();
        // Version.TryParse sets versionEntry to null when parsing fails, so "*", an empty value
        // and any unparsable text all end up null, which HandleEndElement treats as any version.
        if (!(Version.TryParse(strVersion, out versionEntry)) && !(string.IsNullOrEmpty(strVersion)) && strVersion.Equals(@"*", StringComparison.InvariantCultureIgnoreCase))
        {
          versionEntry = null;
        }
      }
      else if (reader.Name.Equals("PreventInstallation", StringComparison.InvariantCultureIgnoreCase))
      {
        string strBool = reader.ReadElementContentAsString();
        // An unparsable value leaves the flag false, because bool.TryParse assigns false on
        // failure.
        bool.TryParse(strBool, out bPreventInstallationLocal);
      }
      else if (reader.Name.Equals("Condition", StringComparison.InvariantCultureIgnoreCase))
      {
        // ReadBlackListCondition consumes the whole Condition element; a condition it cannot build
        // comes back null and is dropped.
        var condition = ReadBlackListCondition<Guid>(reader);
        if (condition != null)
        {
          conditions.Add(condition);
        }
      }
    }

    private void HandleEndElement(XmlTextReader reader, Version defaultVersion, ref Guid idEntry, ref Version versionEntry, ref bool bPreventInstallationLocal, List<BlackListEntry<Guid>.Condition> conditions)
    {
      if (!reader.Name.Equals("BlackListEntry", StringComparison.InvariantCultureIgnoreCase))
      {
        return;
      }

      if (versionEntry > defaultVersion)
      {
        _blacklist.Add(new Tuple<Guid, Version>(idEntry, versionEntry));
        var blackListEntry = new BlackListEntry<Guid>(idEntry, versionEntry, bPreventInstallationLocal);
        if (conditions.Count > 0)
        {
          // The conditions are copied because the shared list is cleared at the end of this
          // method.
          blackListEntry.Conditions = conditions.ToList();
        }

        _listGuidAndVersion.Add(blackListEntry);
      }
      else if (versionEntry == null)
      {
        // empty version entry means any version
        if (!conditions.OfType<BlackListEntry<Guid>.PlugInCondition>().Any())
        {
          // A versionless entry with a plug-in condition stays off the any-version list, so it can
          // block only through condition matching in IsBlacklisted.
          _anyBlackList.Add(idEntry);
        }
        var blackListEntry = new BlackListEntry<Guid>(idEntry, versionEntry, bPreventInstallationLocal);
        if (conditions.Count > 0)
        {
          blackListEntry.Conditions = conditions.ToList();
        }

        _listGuidAndVersion.Add(blackListEntry);
      }

      // Reset even when the entry was dropped, so the next BlackListEntry starts from the same
      // defaults.
      idEntry = Guid.Empty;
      versionEntry = defaultVersion;
      bPreventInstallationLocal = false;
      conditions.Clear();
    }

    /// <summary>
    /// Returns true for an entry without conditions or when any plug-in condition is met by an
    /// installed version; failing that, a sandbox condition makes the result equal to
    /// isSandboxInstallation. Only the presence of a sandbox condition is checked, not its
    /// IsSandbox value.
    /// </summary>
    private bool MatchBlackListConditions<T>(BlackListEntry<T> entry, PlugInCache plugInCache, bool isSandboxInstallation, out bool blockedBecauseBlacklistInSandbox)
    {
      blockedBecauseBlacklistInSandbox = false;

      if (entry.Conditions == null || entry.Conditions.Count == 0)
      {
        // if no conditions are present the matcher is always applicable
        return true;
      }

      //Plugin Conditions
      foreach (var pluginCond in entry.Conditions.OfType<BlackListEntry<T>.PlugInCondition>())
      {
        if (TryGetBestVersionForInstalledPlugIn(pluginCond.PlugIn, pluginCond, plugInCache))
        {
          return true;
        }
      }

      //Sandbox Installation
      if (entry.Conditions.OfType<BlackListEntry<T>.IsSandboxCondition>().Any())
      {
        blockedBecauseBlacklistInSandbox = true;
        return isSandboxInstallation;
      }

      return false;
    }

    /// <summary>
    /// Compares the installed version with the condition version as Compare says, e.g. with a
    /// condition version of 2.0 an installed 2.1 gives true for NewerOrEqual and false for Older;
    /// any other enum value gives false.
    /// </summary>
    private bool MatchPluginConditionVersion<T>(BlackListEntry<T>.PlugInCondition pluginCond, Version bestVersion)
    {
      switch (pluginCond.Compare)
      {
        case BlackListEntry<T>.VersionCompare.Equal:
          if (bestVersion == pluginCond.Version)
          {
            return true;
          }

          break;
        case BlackListEntry<T>.VersionCompare.NewerOrEqual:
          if (bestVersion >= pluginCond.Version)
          {
            return true;
          }

          break;
        case BlackListEntry<T>.VersionCompare.Newer:
          if (bestVersion > pluginCond.Version)
          {
            return true;
          }

          break;
        case BlackListEntry<T>.VersionCompare.OlderOrEqual:
          if (bestVersion <= pluginCond.Version)
          {
            return true;
          }

          break;
        case BlackListEntry<T>.VersionCompare.Older:
          if (bestVersion < pluginCond.Version)
          {
            return true;
          }

          break;
      }

      return false;
    }

    /// <summary>
    /// True when any cached version of the plug-in meets the condition; a null cache or no versions
    /// for that plug-in gives false.
    /// </summary>
    private bool TryGetBestVersionForInstalledPlugIn<T>(Guid pluginGuid, BlackListEntry<T>.PlugInCondition pluginCond, PlugInCache plugInCache)
    {
      var versions = plugInCache?.GetPlugInVersionsFast(pluginGuid);
      if (versions == null)
      {
        return false;
      }

      foreach (var version in versions)
      {
        if (MatchPluginConditionVersion(pluginCond, version))
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Reads the children of a Condition element up to its end element. PlugInGuid, a version and a
    /// known comparison make a plug-in condition, which wins over IsSandbox when both appear;
    /// otherwise IsSandbox alone makes a sandbox condition and anything else gives null, as does
    /// reaching the end of the document.
    /// </summary>
    private BlackListEntry<T>.Condition ReadBlackListCondition<T>(XmlTextReader reader)
    {
      Guid condPlugInGuid = Guid.Empty;
      Version condVersion = null;
      BlackListEntry<T>.VersionCompare? condVersionCompare = null;
      bool? sandboxCondition = null;

      // Uses the same lookahead handling as Load, since reading element content already advances
      // the reader.
      bool advanced = false;
      while (advanced || reader.Read())
      {
        advanced = false;
        switch (reader.NodeType)
        {
          case XmlNodeType.Element:
            int line = reader.LineNumber;
            int position = reader.LinePosition;
            ReadBlackListConditionIfElement(reader, ref condPlugInGuid, ref condVersion, ref condVersionCompare, ref sandboxCondition);
            advanced = reader.LineNumber != line || reader.LinePosition != position;

            break;

          case XmlNodeType.EndElement:
            if (reader.Name.Equals("Condition", StringComparison.OrdinalIgnoreCase))
            {
              if (condPlugInGuid != Guid.Empty && condVersion != null && condVersionCompare != null)
              {
                return new BlackListEntry<T>.PlugInCondition(condPlugInGuid, condVersion, condVersionCompare.Value);
              }

              if (sandboxCondition != null)
              {
                return new BlackListEntry<T>.IsSandboxCondition(sandboxCondition.Value);
              }

              return null;
            }

            break;
        }
      }

      return null;
    }

    private void ReadBlackListConditionIfElement<T>(XmlTextReader reader, ref Guid condPlugInGuid, ref Version condVersion, ref BlackListEntry<T>.VersionCompare? condVersionCompare, ref bool? sandboxCondition)
    {
      if (reader.Name.Equals("PlugInGuid", StringComparison.InvariantCultureIgnoreCase))
      {
        condPlugInGuid = new Guid(reader.ReadElementContentAsString());
      }
      else if (reader.Name.Equals("Version", StringComparison.InvariantCultureIgnoreCase))
      {
        // A plain Version element means an exact match.
        condVersion = new Version(reader.ReadElementContentAsString());
        condVersionCompare = BlackListEntry<T>.VersionCompare.Equal;
      }
      else if (reader.Name.StartsWith("Version", StringComparison.InvariantCultureIgnoreCase))
      {
        // The seven characters of "Version" are cut off and the rest is parsed case-insensitively
        // as the comparison, e.g. VersionNewerOrEqual gives NewerOrEqual; an unknown suffix keeps
        // the version but leaves the comparison as an earlier element left it.
        var postfix = reader.Name.Substring(7);
        condVersion = new Version(reader.ReadElementContentAsString());
        if (Enum.TryParse(postfix, ignoreCase: true, out BlackListEntry<T>.VersionCompare condVComp))
        {
          condVersionCompare = condVComp;
        }
      }
      else if (reader.Name.Equals("IsSandbox", StringComparison.InvariantCulture))
      {
        // Unlike the other names, IsSandbox is matched case-sensitively, and its content must be
        // an XML boolean or reading throws.
        sandboxCondition = reader.ReadElementContentAsBoolean();
      }
    }
  }

  /// <summary>
  /// One blacklist rule for a key of type T: a null VersionOlderThan means any version, and a rule
  /// whose Conditions is null or empty always matches.
  /// </summary>
  internal class BlackListEntry<T>
  {
    public BlackListEntry(T key, Version versionOlderThan, bool preventInstallation)
    {
      this.Key = key;
      this.VersionOlderThan = versionOlderThan;
      this.PreventInstallation = preventInstallation;
    }

    public T Key { get;  }

    public abstract class Condition
    {
      protected Condition() { }
    }

    public class PlugInCondition : Condition
    {
      public PlugInCondition(Guid plugIn, Version version, VersionCompare compare)
      {
        this.PlugIn = plugIn;
        this.Version = version;
        this.Compare = compare;
      }

      public Guid PlugIn { get; }

      public Version Version { get; }

      public VersionCompare Compare { get; }
    }

    public class IsSandboxCondition : Condition
    {
      public IsSandboxCondition(bool isSandbox)
      {
        this.IsSandbox = isSandbox;
      }

      public bool IsSandbox { get; set; }
    }

    public Version VersionOlderThan { get; }

    public List<Condition> Conditions { get; set; }

    public bool PreventInstallation { get; }

    /// <summary>
    /// Applied as the installed plug-in version compared with the condition version; the names are
    /// the element suffixes read by ReadBlackListConditionIfElement.
    /// </summary>
    public enum VersionCompare
    {
      Equal,
      NewerOrEqual,
      Newer,
      OlderOrEqual,
      Older,
    }
  }
}
