using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using TorlaRix.Components.Internal;
using TorlaRix.Utilities;
using ValreFen.Utilities.Components;
using ELREVIA.ComponentModel.Components.Internal;

namespace TorlaRix.Components
{
    /// <summary>
    /// Class of serializable Profile objects.
    /// </summary>
    [Serializable()]
    public class Profile
    {
        /// <summary>
        /// Gets the version constraint for the specified PlugIn GUID.
        /// </summary>
        /// <param name="plugInGuid"></param>
        /// <returns></returns>
        public VersionConstraint GetVersionConstraint(Guid plugInGuid)
        {
            // _syncroot is static, so this lock is shared by every Profile. Nested calls re-enter
            // it on the same thread, which the lock statement allows.
            lock (_syncroot)
            {
                VersionConstraint vc = _plugInGuidToVersionConstraint[plugInGuid];
                if (_plugInGuidToExtensionList != null)
                {
                    ProfileExtensionList extensions = _plugInGuidToExtensionList[plugInGuid];
                    if (extensions != null)
                    {
                        Version maxProfileVersion = null;
                        foreach (ProfileExtension ext in extensions)
                        {
                            // The highest version across all originators wins over the stored
                            // constraint. For example, extensions at 1.2 and 2.0 yield
                            // ExactVersionConstraint(2.0).
                            if ((maxProfileVersion == null) || (ext.Version > maxProfileVersion))
                                maxProfileVersion = ext.Version;
                        }
                        // An extension list that exists but is empty falls back to the stored
                        // constraint.
                        if (maxProfileVersion != null)
                            return new ExactVersionConstraint(maxProfileVersion);
                    }
                }
                return vc;
            }
        }

        /// <summary>
        /// Sets version constraint for the specified PlugIn GUID.
        /// </summary>
        /// <param name="plugInGuid">The plug-in GUID</param>
        /// <param name="constraint">The constraint, null defines that the profile excludes the specified plug-in</param>
        public void SetVersionConstraint(Guid plugInGuid, VersionConstraint constraint)
        {
            lock (_syncroot)
            {
                // Removing the entry is how the profile excludes a plug-in.
                if (constraint == null)
                {
                    _plugInGuidToVersionConstraint.Remove(plugInGuid);
                }
                else
                {
                    _plugInGuidToVersionConstraint[plugInGuid] = constraint;
                }
                // Setting a constraint also drops the extension flag and every controlled
                // extension for this GUID. Otherwise an extension would still override the new
                // constraint in GetVersionConstraint.
                if (_plugInGuidToExtension != null)
                    _plugInGuidToExtension.Remove(plugInGuid);

                if (_plugInGuidToExtensionList != null)
                    _plugInGuidToExtensionList.Remove(plugInGuid);
            }
        }

        /// <summary>
        /// Returns whether the specified GUID/version combination is an extension, i.e. not located in the corresponding profile of the plug-in
        /// </summary>
        /// <param name="plugInGuid">The plug-in GUID</param>
        /// <returns>True, if specified GUID/version combination is an extension</returns>
        public bool IsExtension(Guid plugInGuid)
        {
            lock (_syncroot)
            {
                bool isExtension = false;

                // Either the explicit flag or a non-empty controlled-extension list is enough to
                // count as an extension.
                if (_plugInGuidToExtension != null)
                    isExtension = _plugInGuidToExtension[plugInGuid];

                if (_plugInGuidToExtensionList != null)
                    isExtension = isExtension || (_plugInGuidToExtensionList[plugInGuid] != null
                                                  && _plugInGuidToExtensionList[plugInGuid].Count > 0);

                return isExtension;
            }
        }



        /// <summary>
        /// Sets the extension flag for the specified GUID/version combination.
        /// </summary>
        /// <param name="plugInGuid">The PlugIn GUID</param>
        /// <param name="bExtension">True, if specified GUID/version combination should be treated as an extension, false if it should be a part of the profile</param>
        public void SetExtension(Guid plugInGuid, bool bExtension)
        {
            lock (_syncroot)
            {
                // The map can be null, so it is created on first use.
                if (_plugInGuidToExtension == null)
                {
                    _plugInGuidToExtension = new GuidToBoolDictionary();
                }
                _plugInGuidToExtension[plugInGuid] = bExtension;
            }
        }

        /// <summary>
        /// Sets version for extension. It is controlled by components sometimes. This method adds a new control to the list 
        /// </summary>
        /// <param name="stOriginator">Name of component, that sets exension</param>
        /// <param name="plugInGuid">The PlugIn GUID</param>
        /// <param name="version">Required version of profile, extension profile</param>
        public void AddControlledExtension(string stOriginator, Guid plugInGuid, Version version)
        {
            // The check comes before the lock because GetVersionConstraint would turn this version
            // into an exact constraint.
            if (version == null)
                throw new ArgumentNullException("version");
            lock (_syncroot)
            {
                // RemoveControlledExtension sets this map to null once it is empty, so it may have
                // to be created again.
                if (_plugInGuidToExtensionList == null)
                {
                    _plugInGuidToExtensionList = new GuidToProfileExtensionListDictionary();
                }
                ProfileExtensionList lst = _plugInGuidToExtensionList[plugInGuid];
                if (lst == null)
                {
                    lst = new ProfileExtensionList();
                    _plugInGuidToExtensionList[plugInGuid] = lst;
                }

                //remove Extensions from this Originator with that Guid
                for (int i = lst.Count - 1; i >= 0; --i)
                {
                    if (lst[i].PlugInGuid == plugInGuid && lst[i].Originator == stOriginator)
                        lst.RemoveAt(i);
                }

                lst.Add(new ProfileExtension(stOriginator, plugInGuid, version));
            }
        }

        /// <summary>
        /// Returns version constraint without extensions
        /// </summary>
        /// <param name="plugInGuid">The plug-in GUID</param>
        /// <returns>The constraint, null defines that the profile excludes the specified plug-in</returns>
        internal VersionConstraint GetVersionConstraintRaw(Guid plugInGuid)
        {
            lock (_syncroot)
            {
                // This ignores controlled extensions. The checksum depends on it to record the
                // stored constraint separately from them.
                return _plugInGuidToVersionConstraint[plugInGuid];
            }
        }

        /// <summary>
        /// Returns the controlled extensions of a plug-in
        /// </summary>
        /// <param name="plugInGuid">The PlugIn GUID</param>
        /// <returns>The list of extensions, null if there are none</returns>
        internal ProfileExtensionList GetControlledExtensions(Guid plugInGuid)
        {
            lock (_syncroot)
            {
                return _plugInGuidToExtensionList?[plugInGuid];
            }
        }

        /// <summary>
        /// Removes a control for extensions
        /// </summary>
        /// <param name="stOriginator">Name of component, that sets exension</param>
        /// <param name="plugInGuid">The PlugIn GUID</param>
        public void RemoveControlledExtension(string stOriginator, Guid plugInGuid)
        {
            lock (_syncroot)
            {
                if (_plugInGuidToExtensionList == null)
                    return;
                ProfileExtensionList lst = _plugInGuidToExtensionList[plugInGuid];
                if (lst == null)
                    return;
                for (int i = lst.Count - 1; i >= 0; --i)
                {
                    if (lst[i].PlugInGuid == plugInGuid && lst[i].Originator == stOriginator)
                        lst.RemoveAt(i);
                }
                // An empty list is removed so that GetEntries and IsExtension no longer report
                // this GUID through it.
                if (lst.Count == 0)
                {
                    _plugInGuidToExtensionList.Remove(plugInGuid);
                }
                // Other members check this map for null, and AddControlledExtension creates it
                // again.
                if (_plugInGuidToExtensionList.Count == 0)
                {
                    _plugInGuidToExtensionList = null;
                }
            }
        }

        /// <summary>
        /// Returns version of extension by originator
        /// </summary>
        /// <param name="stOriginator">Name of component, that has set exension</param>
        /// <param name="plugInGuid">The PlugIn GUID</param>
        /// <returns>Required version of profile, null if there's no such profile</returns>
        public Version GetControlledExtension(string stOriginator, Guid plugInGuid)
        {
            lock (_syncroot)
            {
                if (_plugInGuidToExtensionList == null)
                    return null;

                ProfileExtensionList lst = _plugInGuidToExtensionList[plugInGuid];
                if (lst == null)
                    return null;

                // This returns the first match. AddControlledExtension keeps at most one per
                // originator.
                foreach (ProfileExtension pe in lst)
                {
                    if (pe.Originator == stOriginator && pe.PlugInGuid == plugInGuid)
                        return pe.Version;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns whether the profile contains extensions
        /// </summary>
        /// <returns>True, if profile contains extensions</returns>
        public bool HasExtensions()
        {
            lock (_syncroot)
            {
                foreach (Guid guid in GetEntries())
                {
                    if (IsExtension(guid))
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns all PlugIn GUIDs listed by this Profile
        /// </summary>
        /// <returns>All PlugIn GUIDs listed by this Profile</returns>
        public Guid[] GetEntries()
        {
            lock (_syncroot)
            {
                // This is the union of GUIDs with a stored constraint and GUIDs with only
                // controlled extensions. Hashtable order is not defined, so callers needing a
                // stable order must sort.
                Hashtable hashTable = new Hashtable();
                if (_plugInGuidToVersionConstraint != null)
                {
                    foreach (DictionaryEntry entry in _plugInGuidToVersionConstraint)
                    {
                        hashTable[entry.Key] = entry.Key;
                    }
                }
                if (_plugInGuidToExtensionList != null)
                {
                    foreach (DictionaryEntry entry in _plugInGuidToExtensionList)
                    {
                        hashTable[entry.Key] = entry.Key;
                    }
                }

                var entries = new Guid[hashTable.Count];
                hashTable.Keys.CopyTo(entries, 0);

                return entries;
            }
        }

        /// <summary>
        /// Creates a Profile from a file. Returns null if file is not a profile file.
        /// </summary>
        public static Profile FromFile(string stPath)
        {
            if (stPath == null)
            {
                throw new ArgumentNullException("stPath");
            }

            bool isXml;
            string profileName;
            // The format is chosen by file name alone. Anything not ending in .profile.xml is read
            // as binary.
            ProfileCommon.GetProfileInfoFromPath(stPath, out profileName, out isXml);

            if (isXml)
            {
                var serializer = new XmlProfileSerializer();
                return serializer.Deserialize(stPath);
            }

            using (Stream s = LongPathFile.OpenRead(stPath))
            {
                var fmt = new BinaryProfileFormatter();
                // The result is null when the stream deserializes to something other than a
                // Profile.
                return fmt.Deserialize(s) as Profile;
            }
        }

        /// <summary>
        /// Creates a profile from a stream.
        /// </summary>
        /// <param name="stream">Stream</param>
        /// <returns>Profile</returns>
        public static Profile FromStream(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // The whole input is buffered so it can be parsed twice, first as XML and then as
            // binary.
            using (var memoryStream = new MemoryStream())
            {
                var buffer = new byte[8192];
                int readBytes = 0;
                while ((readBytes = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memoryStream.Write(buffer, 0, readBytes);
                }

                Exception exception = null;
                try
                {
                    memoryStream.Position = 0;
                    var serializer = new XmlProfileSerializer();
                    return serializer.Deserialize(memoryStream);
                }
                catch (Exception ex)
                {
                    exception = ex;
                }

                // If the binary attempt also fails, its exception is dropped and the XML one is
                // thrown. A binary result that is not a Profile returns null.
                try
                {
                    memoryStream.Position = 0;
                    var fmt = new BinaryProfileFormatter();
                    return fmt.Deserialize(memoryStream) as Profile;
                }
                catch
                {
                }

                throw exception;
            }
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            lock (_syncroot)
            {
                Profile other = obj as Profile;
                if (other != null)
                {
                    // This compares effective constraints, with extensions already applied, per
                    // GUID. Extension flags and originators are not compared directly.
                    var guids0 = GetEntries();
                    var guids1 = other.GetEntries();
                    if (guids0.Length != guids1.Length)
                    {
                        return false;
                    }
                    foreach (var guid in guids0)
                    {
                        var vc0 = GetVersionConstraint(guid);
                        var vc1 = other.GetVersionConstraint(guid);
                        if (vc1 == null || !vc0.Equals(vc1))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                return false;
            }
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            lock (_syncroot)
            {
                var hashCode = 0;
                foreach (var guid in GetEntries())
                {
                    var vc = GetVersionConstraint(guid);
                    hashCode ^= guid.GetHashCode();
                    // XOR per GUID makes the hash independent of entry order. The constraint goes
                    // in through its ToString text.
                    hashCode ^= vc.ToString().GetHashCode();
                }
                return hashCode;
            }
        }

        internal string CalculateChecksum()
        {
            // Sorting the GUIDs, and the originators below, makes the checksum independent of
            // Hashtable and list order.
            var plugInGuids = new System.Collections.Generic.List<Guid>(GetEntries());
            plugInGuids.Sort();

            var stringBuilder = new System.Text.StringBuilder();

            foreach (var plugInGuid in plugInGuids)
            {
                stringBuilder.Append(plugInGuid.ToString().ToLowerInvariant());

                // The raw constraint is used so stored constraints and controlled extensions stay
                // separate in the text. A null constraint is written as " Exclude".
                VersionConstraint constraint = GetVersionConstraintRaw(plugInGuid);
                GetVersionConstraintChecksumString(stringBuilder, constraint);

                if (IsExtension(plugInGuid))
                {
                    stringBuilder.Append(" Extension");
                }

                var extensions = GetControlledExtensions(plugInGuid);
                if (extensions != null)
                {
                    var originators = new System.Collections.Generic.List<string>();
                    foreach (ProfileExtension extension in extensions)
                    {
                        originators.Add(extension.Originator);
                    }
                    originators.Sort();
                    foreach (string originator in originators)
                    {
                        var version = GetControlledExtension(originator, plugInGuid);
                        // Each originator adds " name:version" to the line of its GUID.
                        stringBuilder.Append($" {originator}:{version}");
                    }
                }

                stringBuilder.Append("\r\n");
            }

            // This is an MD5 digest of the UTF-8 text. Its 16 bytes become a 24-character Base64
            // string.
            var md5 = System.Security.Cryptography.MD5.Create();

            var bytes = System.Text.Encoding.UTF8.GetBytes(stringBuilder.ToString());
            var hash = md5.ComputeHash(bytes);
            var checksum = Convert.ToBase64String(hash);

            return checksum;
        }

        private static void GetVersionConstraintChecksumString(System.Text.StringBuilder sb, VersionConstraint vc)
        {
            if (vc != null)
            {
                // The type name loses its "VersionConstraint" suffix. For example,
                // OldestAfterVersionConstraint becomes " OldestAfter".
                sb.Append($" {vc.GetType().Name.Replace("VersionConstraint", "")}");

                // The properties are found by name through reflection. Renaming Version,
                // FromVersion or ToVersion, or changing their order here, changes every checksum.
                var versionProperty = vc.GetType().GetProperty("Version")?.GetGetMethod();
                if (versionProperty != null)
                    sb.Append($" {versionProperty.Invoke(vc, null)}");

                var fromVersionProperty = vc.GetType().GetProperty("FromVersion")?.GetGetMethod();
                if (fromVersionProperty != null)
                    sb.Append($" {fromVersionProperty.Invoke(vc, null)}");

                var toVersionProperty = vc.GetType().GetProperty("ToVersion")?.GetGetMethod();
                if (toVersionProperty != null)
                    sb.Append($" {toVersionProperty.Invoke(vc, null)}");
            }
            else
            {
                sb.Append(" Exclude");
            }
        }

        private readonly GuidToVersionConstraintDictionary _plugInGuidToVersionConstraint = new GuidToVersionConstraintDictionary();
        private GuidToBoolDictionary _plugInGuidToExtension = new GuidToBoolDictionary();
        private GuidToProfileExtensionListDictionary _plugInGuidToExtensionList = new GuidToProfileExtensionListDictionary();
        /// <summary>
        /// One static lock serializes access across all Profile instances.
        /// </summary>
        private static readonly object _syncroot = new object();
        [NonSerialized()] private static readonly SerializationBinder s_BINDER = new LegacyELREVIASerializationBinder(new Type[]
        {
            typeof(Profile),
            typeof(GuidToVersionConstraintDictionary),
            typeof(GuidToBoolDictionary),
            typeof(GuidToProfileExtensionListDictionary),
            typeof(NewestVersionConstraint),
            typeof(ExactVersionConstraint),
            typeof(VersionConstraint),
            typeof(MissingVersionConstraintException),
            typeof(NewestBeforeVersionConstraint),
            typeof(NewestBetweenVersionConstraint),
            typeof(OldestAfterVersionConstraint),
            typeof(OldestBetweenVersionConstraint),
            typeof(OldestVersionConstraint),
            typeof(ProfileExtensionList),
            typeof(ProfileExtension),
            typeof(DictionaryBase),
        });
    }

    internal static class ProfileCommon
    {
        public const string LegacyExtension = ".profile";
        public const string XmlExtension = ".profile.xml";

        /// <summary>
        /// Gets the profile name and the format of a profile file.
        /// </summary>
        /// <param name="path">The path for the profile file.</param>
        /// <param name="profileName">The name of the profile</param>
        /// <param name="xmlFormat">True if the profile file is in xml format, false if it is in legacy format</param>
        public static void GetProfileInfoFromPath(string path, out string profileName, out bool xmlFormat)
        {
            profileName = LongPath.GetFileName(path);

            // Matching ignores case. For example, "Main.Profile.XML" gives "Main" in XML format.
            if (profileName.ToLowerInvariant().EndsWith(XmlExtension))
            {
                profileName = profileName.Substring(0, profileName.Length - XmlExtension.Length);
                xmlFormat = true;
                return;
            }

            if (profileName.ToLowerInvariant().EndsWith(LegacyExtension))
            {
                profileName = profileName.Substring(0, profileName.Length - LegacyExtension.Length);
                xmlFormat = false;
                return;
            }

            // Other names lose only their last extension and are treated as legacy format. For
            // example, "a.b.txt" gives "a.b".
            profileName = LongPath.GetFileNameWithoutExtension(profileName);
            xmlFormat = false;
        }
    }
}
