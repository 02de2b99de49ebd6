/*
 * Builds a Profile from an XML profile document by walking the root's direct child elements. Each
 * PlugIn element sets a version constraint for its GUID, an optional extension flag and any
 * ControlledExtension entries; ReadConstraint maps the Constraint attribute to a constraint object
 * and ReadVersion parses the version attributes. Unknown root names and unknown constraint names
 * throw XmlException.
 */
using System;
using System.IO;
using System.Xml;
using TorlaRix.Utilities;

namespace TorlaRix.Components.Internal
{
    /// <summary>
    /// Reads .profile.xml profiles. One PlugIn element per plug-in, named like the parts of the profile checksum:
    /// <code>
    /// &lt;Profile&gt;
    ///   &lt;PlugIn Guid="..." Constraint="NewestBetween" FromVersion="1.0" ToVersion="2.0" Extension="true"&gt;
    ///     &lt;ControlledExtension Originator="..." Version="1.5"/&gt;
    ///   &lt;/PlugIn&gt;
    /// &lt;/Profile&gt;
    /// </code>
    /// Constraint is the version constraint's class name without "VersionConstraint" (Exact, Newest, NewestBefore,
    /// NewestBetween, Oldest, OldestAfter, OldestBetween) or Exclude; Exact, NewestBefore and OldestAfter take Version.
    /// </summary>
    internal sealed class XmlProfileSerializer
    {
        public Profile Deserialize(string stPath)
        {
            // The stream is disposed once the profile is built or reading fails.
            using (Stream stream = LongPathFile.OpenRead(stPath))
            {
                return Deserialize(stream);
            }
        }

        public Profile Deserialize(Stream stream)
        {
            var doc = new XmlDocument();
            //prevent DTD details.
            doc.XmlResolver = null;
            doc.Load(stream);
            // A document without a root element also fails here, because the null name differs
            // from "Profile".
            if (doc.DocumentElement?.Name != "Profile")
            {
                throw new XmlException("The document is not a profile.");
            }

            var profile = new Profile();
            // Only direct children are read; comments, text and elements other than PlugIn are
            // skipped.
            foreach (XmlNode node in doc.DocumentElement)
            {
                if (node is XmlElement element && element.Name == "PlugIn")
                {
                    ReadPlugIn(profile, element);
                }
            }
            return profile;
        }

        private static void ReadPlugIn(Profile profile, XmlElement element)
        {
            // A missing Guid attribute leaves null for the Guid constructor and a malformed one
            // fails to parse, so either one aborts the whole profile.
            var plugInGuid = new Guid(OptimizedXmlHelper.ReadStringAttribute(element, "Guid"));
            // For Exclude the constraint is null, and null is what gets stored for the plug-in.
            profile.SetVersionConstraint(plugInGuid, ReadConstraint(element));
            // Only the exact text "true" sets the flag; "True" or "1" leave it unset.
            if (OptimizedXmlHelper.ReadStringAttribute(element, "Extension") == "true")
            {
                profile.SetExtension(plugInGuid, true);
            }
            foreach (XmlNode node in element)
            {
                if (node is XmlElement extension && extension.Name == "ControlledExtension")
                {
                    profile.AddControlledExtension(OptimizedXmlHelper.ReadStringAttribute(extension, "Originator"),
                        plugInGuid, ReadVersion(extension, "Version"));
                }
            }
        }

        private static VersionConstraint ReadConstraint(XmlElement element)
        {
            string stConstraint = OptimizedXmlHelper.ReadStringAttribute(element, "Constraint");
            switch (stConstraint)
            {
                case "Exclude": return null;
                case "Newest": return new NewestVersionConstraint();
                case "Oldest": return new OldestVersionConstraint();
                // Exact, NewestBefore and OldestAfter read one Version; the Between cases read
                // FromVersion and ToVersion.
                case "Exact": return new ExactVersionConstraint(ReadVersion(element, "Version"));
                case "NewestBefore": return new NewestBeforeVersionConstraint(ReadVersion(element, "Version"));
                case "OldestAfter": return new OldestAfterVersionConstraint(ReadVersion(element, "Version"));
                case "NewestBetween":
                    return new NewestBetweenVersionConstraint(ReadVersion(element, "FromVersion"), ReadVersion(element, "ToVersion"));
                case "OldestBetween":
                    return new OldestBetweenVersionConstraint(ReadVersion(element, "FromVersion"), ReadVersion(element, "ToVersion"));
                default:
                    // A missing Constraint attribute arrives here as null and is reported with an
                    // empty name.
                    throw new XmlException(string.Format("Unknown version constraint '{0}'.", stConstraint));
            }
        }

        private static Version ReadVersion(XmlElement element, string stName)
        {
            string stVersion = OptimizedXmlHelper.ReadStringAttribute(element, stName);
            // A missing attribute yields null, which is passed on to the constraint; otherwise
            // System.Version needs at least two parts, so "1.5" parses and "1" throws.
            return stVersion == null ? null : new Version(stVersion);
        }
    }
}
