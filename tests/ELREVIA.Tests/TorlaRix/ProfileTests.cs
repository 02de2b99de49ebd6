/*
 * Writes profile files to a temporary folder, either as XML or as a hand-built binary formatter
 * stream. Each file is read with Profile.FromFile, and the tests check which plug-ins are entries
 * and which of four candidate versions each version constraint picks.
 */
using TorlaRix.Components;

namespace TorlaRix.Tests;

public sealed class ProfileTests : IDisposable
{
    /// <summary>
    /// These are the candidates for every constraint: for example, NewestBefore 1.4 keeps 1.0 and
    /// 1.2 and picks 1.2, while NewestBetween 1.0 and 1.9 picks 1.5.
    /// </summary>
    private static readonly Version[] Versions = { new(1, 0), new(1, 2), new(1, 5), new(2, 0) };
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData("Constraint=\"Newest\"", "", "2.0")]
    [InlineData("Constraint=\"Oldest\"", "", "1.0")]
    [InlineData("Constraint=\"Exact\" Version=\"1.2\"", "", "1.2")]
    [InlineData("Constraint=\"Exact\" Version=\"1.3\"", "", null)]
    [InlineData("Constraint=\"NewestBefore\" Version=\"1.4\"", "", "1.2")]
    [InlineData("Constraint=\"OldestAfter\" Version=\"1.1\"", "", "1.2")]
    [InlineData("Constraint=\"NewestBetween\" FromVersion=\"1.0\" ToVersion=\"1.9\"", "", "1.5")]
    [InlineData("Constraint=\"OldestBetween\" FromVersion=\"1.1\" ToVersion=\"2.0\"", "", "1.2")]
    [InlineData("Constraint=\"Exclude\"", "<ControlledExtension Originator=\"Tool\" Version=\"1.5\" />", "1.5")]
    public void XmlProfileConstraintPicksVersion(string constraint, string children, string? expected)
    {
        var plugIn = Guid.NewGuid();
        var path = Path.Combine(_dir, "Main.profile.xml");
        File.WriteAllText(path, $"<Profile><PlugIn Guid=\"{plugIn}\" {constraint}>{children}</PlugIn></Profile>");

        var profile = Profile.FromFile(path);

        // Even the Exclude case that carries a ControlledExtension child is listed as an entry,
        // unlike the bare Exclude in the next test.
        Assert.Equal(new[] { plugIn }, profile.GetEntries());
        // A constraint that matches none of the candidates, such as Exact 1.3, gives null, which
        // compares equal to the expected null.
        Assert.Equal(expected, profile.GetVersionConstraint(plugIn).FindVersionFast(Versions)?.ToString());
    }

    [Fact]
    public void ExcludedPlugInIsNoEntry()
    {
        var path = Path.Combine(_dir, "Main.profile.xml");
        File.WriteAllText(path, $"<Profile><PlugIn Guid=\"{Guid.NewGuid()}\" Constraint=\"Exclude\" /></Profile>");

        Assert.Empty(Profile.FromFile(path).GetEntries());
    }

    [Fact]
    public void LegacyBinaryProfileIsRead()
    {
        // A profile as the binary formatter wrote it, with the type names of the former "Core" assembly.
        const string ns = "ELREVIA.ComponentModel.Components.";
        var plugIn = Guid.NewGuid();
        var path = Path.Combine(_dir, "Legacy.profile");
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // Writes a class record in this order: kind, object id, type name, member count, all
            // member names, all type codes, then additional info per member. That info is a
            // primitive code as a byte, a class name as a string followed by library id 2 for type
            // code 4, or nothing for null.
            void Class(byte record, int id, string name, params (string Name, byte Type, object Info)[] members)
            {
                w.Write(record); w.Write(id); w.Write(name); w.Write(members.Length);
                foreach (var m in members) w.Write(m.Name);
                foreach (var m in members) w.Write(m.Type);
                foreach (var m in members)
                {
                    if (m.Info is byte code) w.Write(code);
                    if (m.Info is string type) { w.Write(type); if (m.Type == 4) w.Write(2); }
                }
                if (record == 5) w.Write(2); // library id
            }
            void Ref(int id) { w.Write((byte)9); w.Write(id); }
            const byte Int32 = 8;

            // Starts the stream with its header, then declares library 2 under the name of the
            // former Core assembly, which records of kind 5 refer back to.
            w.Write((byte)0); w.Write(1); w.Write(-1); w.Write(1); w.Write(0);
            w.Write((byte)12); w.Write(2); w.Write("Core, Version=3.0.0.0, Culture=neutral, PublicKeyToken=null");
            Class(5, 1, ns + "Profile", ("_plugInGuidToVersionConstraint", 4, ns + "GuidToVersionConstraintDictionary"),
                ("_plugInGuidToExtension", 4, ns + "GuidToBoolDictionary"));
            // Ref(3) fills the constraint dictionary member, and the following null byte leaves
            // _plugInGuidToExtension null.
            Ref(3); w.Write((byte)10);
            Class(5, 3, ns + "GuidToVersionConstraintDictionary", ("DictionaryBase+hashtable", 3, "System.Collections.Hashtable"));
            Ref(4);
            Class(4, 4, "System.Collections.Hashtable", ("LoadFactor", 0, (byte)11), ("Version", 0, Int32), ("Comparer", 2, null),
                ("HashCodeProvider", 2, null), ("HashSize", 0, Int32), ("Keys", 5, null), ("Values", 5, null));
            // The hashtable holds load factor 0.72, version 1, a null comparer and hash code
            // provider, hash size 3, and its keys and values in objects 5 and 6.
            w.Write(0.72f); w.Write(1); w.Write((byte)10); w.Write((byte)10); w.Write(3); Ref(5); Ref(6);
            // Object 5 is a one-element array whose element is the Guid class record that follows.
            w.Write((byte)16); w.Write(5); w.Write(1);
            // Guid fields _a (Int32), _b, _c (Int16), _d.._k (Byte) in the order of ToByteArray.
            Class(4, 7, "System.Guid", "abcdefghijk".Select(c => ("_" + c, (byte)0, (object)(byte)(c == 'a' ? 8 : c < 'd' ? 7 : 2))).ToArray());
            // ToByteArray yields the 4-byte _a, the 2-byte _b and _c, then the eight bytes _d to
            // _k, matching the declared field order for 16 bytes in all.
            w.Write(plugIn.ToByteArray());
            // Object 6 is the matching one-element value array, pointing to the constraint in
            // object 8.
            w.Write((byte)16); w.Write(6); w.Write(1); Ref(8);
            Class(5, 8, ns + "NewestBeforeVersionConstraint", ("_version", 3, "System.Version"));
            Ref(9);
            Class(4, 9, "System.Version", ("_Major", 0, Int32), ("_Minor", 0, Int32), ("_Build", 0, Int32), ("_Revision", 0, Int32));
            // Major 1, Minor 4 and -1 for the unset build and revision make version 1.4, so
            // NewestBefore picks 1.2 from the candidates.
            w.Write(1); w.Write(4); w.Write(-1); w.Write(-1);
            // This final byte ends the record stream.
            w.Write((byte)11);
        }

        var profile = Profile.FromFile(path);

        Assert.Equal(new[] { plugIn }, profile.GetEntries());
        Assert.Equal(new Version(1, 2), profile.GetVersionConstraint(plugIn).FindVersionFast(Versions));
    }
}
