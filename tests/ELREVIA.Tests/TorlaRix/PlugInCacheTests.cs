/*
 * Writes plug-in cache XML files into a temporary folder and loads a root cache together with an
 * additional folder's cache. The tests then check lookups by plug-in GUID and version, and the
 * exceptions thrown for missing or malformed files. Every entry shares one plug-in GUID and one
 * type GUID, so only versions tell them apart.
 */
using System.Xml;
using TorlaRix;

namespace TorlaRix.Tests;

public sealed class PlugInCacheTests : IDisposable
{
    private static readonly Guid PlugIn = Guid.NewGuid();
    private static readonly Guid TypeGuid = Guid.NewGuid();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string WriteCache(string name, params (string Version, string Title)[] plugIns)
    {
        var path = Path.Combine(_dir, name);
        // Each (Version, Title) pair becomes a PlugIn element with the shared GUID and one Type
        // listing "IA;IB"; the file closes with a single interface-to-assembly mapping.
        File.WriteAllText(path, "<PlugInCache>" + string.Concat(plugIns.Select(p =>
            $"<PlugIn GUID=\"{PlugIn}\" Version=\"{p.Version}\" Title=\"{p.Title}\" AssemblyName=\"A\" CodeBase=\"a.dll\">" +
            $"<Type GUID=\"{TypeGuid}\" ItfTypes=\"IA;IB\" /></PlugIn>")) +
            "<InterfaceTypeToAssembly Interface=\"IA\" Assembly=\"Itf\" /></PlugInCache>");
        return path;
    }

    [Fact]
    public void LoadsRootAndAdditionalFolderCache()
    {
        var root = WriteCache("Main-1.cache", ("1.0", "Alpha"), ("1.2", "Alpha 1.2"));
        var storage = WriteCache("Extra-2.cache", ("2.0", "Alpha 2"));

        var cache = new PlugInCache(_dir);
        cache.Load(root, storage);

        // Versions from both files are merged; Order makes the check independent of the order in
        // which the cache returns them.
        Assert.Equal(new[] { "1.0", "1.2", "2.0" }, cache.GetPlugInVersionsFast(PlugIn).Select(v => v.ToString()).Order());
        Assert.Empty(cache.GetPlugInVersionsFast(Guid.NewGuid()));
        var info = cache.GetPlugInInformation(new PlugInName(PlugIn, new Version(1, 2)));
        Assert.Equal("Alpha 1.2", info.Title);
        Assert.Equal(new[] { "IA", "IB" }, info.TypeInfosFast.Single(t => t.TypeGuid == TypeGuid).ItfTypesFast);
        Assert.Equal("Alpha 2", cache.GetPlugInInformation(new PlugInName(PlugIn, new Version(2, 0))).Title);
        // Version 3.0 is in neither file, so the lookup yields null rather than throwing.
        Assert.Null(cache.GetPlugInInformation(new PlugInName(PlugIn, new Version(3, 0))));
    }

    [Theory]
    [InlineData(null, typeof(FileNotFoundException))]
    [InlineData("<PlugInCache><PlugIn", typeof(XmlException))]
    [InlineData("<PlugInCache />", typeof(FileNotFoundException))] // the additional folder's cache is missing
    public void MissingOrBrokenCacheFileThrows(string? rootContent, Type expected)
    {
        // A cache that was never built lives in a folder that may not exist either.
        var root = Path.Combine(_dir, "PlugInCaches", "Main-1.cache");
        var storage = Path.Combine(_dir, "PlugInCaches", "Extra-2.cache");
        // With null content neither the folder nor the file is created, which must still give
        // FileNotFoundException; the third case writes a valid empty root, so only the missing
        // Extra-2.cache can fail.
        if (rootContent != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(root)!);
            File.WriteAllText(root, rootContent);
        }

        Assert.Throws(expected, () => new PlugInCache(_dir).Load(root, storage));
    }
}
