/*
 * Tests how package files are read. WritePackage zips named text entries into a temporary .package
 * file, and MetadataOf runs FullPackageAnalyzer over it and wraps the metadata stream as a
 * RepositoryMetadataDownload. The tests then ask PackageHandler.Bare on that download for manifest
 * fields, tags, documents and the exceptions broken input throws. One test feeds browse XML
 * straight into a RepositoryBrowseDataDownload, and the last checks TemporaryStream on a
 * MockFileSystem. All package files go under _folder, which Dispose deletes recursively.
 */
using System.Globalization;
using System.IO.Abstractions;
using System.IO.Abstractions.TestingHelpers;
using System.IO.Compression;
using System.Text;
using System.Xml;
using Deployment.Repository;
using Deployment.Repository.Internal;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Package.Source;

namespace ELREVIA.Tests.Deployment;

public sealed class PackageHandlerTests : IDisposable
{
    /// <summary>
    /// A single manifest with a German localized name, one optional reference, two tags and three
    /// dependency kinds, so one read covers many fields.
    /// </summary>
    private const string Manifest = """
        <Package>
          <Strings>
            <String Id="Name"><Neutral>Demo Add-On</Neutral><Localized Culture="de">Demo-Erweiterung</Localized></String>
          </Strings>
          <General>
            <Id>0b5f8f5e-4a7e-4a55-9c35-0a8f0b7d9e11</Id>
            <Id2>ELREVIA.Demo</Id2>
            <Version>3.5.20.10</Version>
            <Name>$Name</Name>
            <Vendor>ELREVIA GmbH</Vendor>
            <RequiredInstallerVersion>1.2.0</RequiredInstallerVersion>
            <LanguageModelVersion>2.0-beta</LanguageModelVersion>
            <Tags><Tag>Security</Tag><Tag>AllowOlderVersions</Tag></Tags>
          </General>
          <References>
            <Reference><Id>5d7c7f3a-1b2c-4d5e-8f90-123456789abc</Id><MinimumVersion>1.0</MinimumVersion><Optional>true</Optional></Reference>
          </References>
          <Components>
            <Component>
              <Dependencies>
                <MinimumPlugInVersion><PlugIn>aa6e1a3b-0c4d-4e5f-8a9b-0c1d2e3f4a5b</PlugIn><Version>3.5.1.0</Version></MinimumPlugInVersion>
                <MaximumPlugInVersion><PlugIn>aa6e1a3b-0c4d-4e5f-8a9b-0c1d2e3f4a5b</PlugIn><Version>3.5.99.0</Version></MaximumPlugInVersion>
                <MinimumProfile />
              </Dependencies>
              <Items><PlugIn><Id>1</Id></PlugIn></Items>
            </Component>
          </Components>
        </Package>
        """;

    private readonly string _folder = Directory.CreateTempSubdirectory("deployment-tests").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string WritePackage(params (string Name, string Content)[] entries)
    {
        var path = Path.Combine(_folder, Path.GetRandomFileName() + ".package");
        File.WriteAllBytes(path, Zip(entries));
        return path;
    }

    /// <summary>
    /// Builds the archive in memory. Each entry's writer is disposed before the next entry is
    /// created, and the archive is disposed before ToArray, because the zip directory is written
    /// only then.
    /// </summary>
    internal static byte[] Zip(params (string Name, string Content)[] entries)
    {
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in entries)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }
        return bytes.ToArray();
    }

    // Reads a .package the way the installer's LocalPackageHandler does: analyzer, else an empty stream.
    private static async Task<RepositoryMetadataDownload> MetadataOf(string path)
    {
        var fileSystem = new FileSystem();
        TemporaryStream? metadata = null;
        using (var file = File.OpenRead(path))
        {
            // When the analyzer throws InvalidDataException, metadata stays null and the error is
            // swallowed here. It surfaces later, when the manifest is read.
            try
            {
                (_, metadata) = await FullPackageAnalyzer.AnalyzeAsync(file, fileSystem, CancellationToken.None);
            }
            catch (InvalidDataException)
            {
            }
        }
        // The fallback is an empty TemporaryStream with a 1 MiB threshold.
        metadata ??= new TemporaryStream(Array.Empty<byte>(), fileSystem, 1024 * 1024);
        // Rewinds the stream so CreateFromStreamAsync reads it from the start.
        metadata.Position = 0;
        return await RepositoryMetadataDownload.CreateFromStreamAsync(metadata, null, fileSystem, new AsyncContext(null, CancellationToken.None));
    }

    [Fact]
    public async Task ReadsTheManifestAndDocumentsOfAPackageFile()
    {
        var path = WritePackage(("manifest.xml", Manifest), ("license.html", "<p>license</p>"), ("license.de.html", "<p>Lizenz</p>"),
            ("Plugins/Demo.dll", "binary"));
        var handler = PackageHandler.Bare;
        using var download = await MetadataOf(path);

        var manifest = handler.GetPackageManifest(download);

        Assert.Equal((new Guid("0b5f8f5e-4a7e-4a55-9c35-0a8f0b7d9e11"), "ELREVIA.Demo"), (manifest.Key.Id, manifest.Key.Id2));
        Assert.Equal("3.5.20.10", manifest.Version.ToString());
        Assert.Equal("Demo Add-On", manifest.Name!.Neutral);
        // de-DE resolves to the "de" localization of the $Name string.
        Assert.Equal("Demo-Erweiterung", manifest.Name.GetLocalized(new CultureInfo("de-DE")));
        Assert.Equal("ELREVIA GmbH", manifest.Vendor!.Localized);
        Assert.Equal("1.2.0", manifest.RequiredInstallerVersion!.ToString());
        var reference = Assert.Single(manifest.References!);
        // The reference gives no MaximumVersion, so that field reads as null.
        Assert.Equal((new Guid("5d7c7f3a-1b2c-4d5e-8f90-123456789abc"), "1.0", null, true),
            (reference.Key.Id!.Value, reference.MinimumVersion!.ToString(), reference.MaximumVersion, reference.Optional));
        // Dependencies keep their manifest order, and the empty MinimumProfile element still
        // yields a dependency.
        var dependencies = Assert.Single(manifest.Components!).Dependencies!.ToList();
        Assert.Equal("3.5.1.0", Assert.IsType<MinimumPlugInVersionDependency>(dependencies[0]).Version.ToString());
        Assert.Equal(new Guid("aa6e1a3b-0c4d-4e5f-8a9b-0c1d2e3f4a5b"), Assert.IsType<MaximumPlugInVersionDependency>(dependencies[1]).PlugIn);
        Assert.IsType<MinimumProfileDependency>(dependencies[2]);

        Assert.Equal(new[] { "Security", "AllowOlderVersions" }, handler.GetTags(download));
        Assert.Equal("2.0-beta", handler.GetLanguageModelVersion(download)!.ToString());
        // The manifest has no Is64BitCompatible element, and this reads as false. The browse test
        // sets it to true.
        Assert.False(handler.Is64BitCompatible(download));
        Assert.Equal("Package", handler.GetPackageManifestXml(download).Root!.Name);
        // The package carries no certificate, release notes or third-party licenses, so these read
        // as null or false.
        Assert.Null(handler.GetCertificateInfo(download));
        Assert.Null(handler.GetReleaseNotes(download));
        Assert.False(handler.HasThirdPartyLicenses(download));
        var culture = CultureInfo.CurrentUICulture;
        // With the UI culture set to de-AT, the test expects license.de.html to be chosen. The
        // finally block restores the culture for the tests that follow.
        CultureInfo.CurrentUICulture = new CultureInfo("de-AT");
        try
        {
            using var license = new StreamReader(handler.GetLicenseAgreement(download)!.OpenLocalized());
            Assert.Equal("<p>Lizenz</p>", license.ReadToEnd());
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    /// <summary>
    /// The cases are: no manifest.xml, XML that is not well formed (which surfaces as
    /// XmlException), a missing Version, an unparsable Version, and the wrong root element.
    /// </summary>
    public static TheoryData<string?, Type> BrokenManifests => new()
    {
        { null, typeof(InvalidDataException) },
        { "<Package><General><Version>1.0</Version>", typeof(XmlException) },
        { "<Package><General><Id2>x</Id2></General></Package>", typeof(InvalidDataException) },
        { "<Package><General><Id2>x</Id2><Version>one</Version></General></Package>", typeof(InvalidDataException) },
        { "<Manifest />", typeof(InvalidDataException) },
    };

    // Callers (LocalPackageHandler, PackageHandlerWrapper) catch what the reader throws and treat the package as unreadable.
    [Theory]
    [MemberData(nameof(BrokenManifests))]
    public async Task ABrokenManifestThrows(string? manifest, Type expected)
    {
        // A null manifest means the archive holds only content.txt.
        var path = manifest is null ? WritePackage(("content.txt", "no manifest")) : WritePackage(("manifest.xml", manifest));
        using var download = await MetadataOf(path);

        Assert.IsType(expected, Record.Exception(() => PackageHandler.Bare.GetPackageManifest(download)));
    }

    [Fact]
    public async Task AFileThatIsNoZipGivesAMetadataDownloadThatCannotBeRead()
    {
        var path = Path.Combine(_folder, "broken.package");
        await File.WriteAllTextAsync(path, "not a zip archive");
        using var download = await MetadataOf(path);

        // The analyzer rejects the text, MetadataOf falls back to the empty stream, and reading
        // the manifest then throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => PackageHandler.Bare.GetPackageManifest(download));
    }

    [Fact]
    public void BrowseDataIsGroupedByKeySortedAndSkipsUnreadableEntries()
    {
        static string Entry(string id2, string version) => $"<Package><General><Id2>{id2}</Id2><Version>{version}</Version><Is64BitCompatible>true</Is64BitCompatible></General></Package>";
        // Id2 "b" appears twice, and entry "c" has no Version, so it must be skipped rather than
        // failing the whole read.
        var xml = $"<Packages>{Entry("b", "2.0")}{Entry("a", "1.0")}{Entry("b", "1.0-beta")}<Package><General><Id2>c</Id2></General></Package></Packages>";
        using var download = new RepositoryBrowseDataDownload(new MemoryStream(Encoding.UTF8.GetBytes(xml)), "etag");

        var browse = PackageHandler.Bare.GetBrowseData(download);

        Assert.Equal(new[] { "a", "b" }, browse.Select(g => g.Key.Id2));
        // Groups sort by Id2, and the entries inside "b" sort by version, so prerelease 1.0-beta
        // comes before 2.0.
        Assert.Equal(new[] { "1.0-beta", "2.0" }, browse[1].Collection.Select(e => e.Version.ToString()));
        Assert.True(browse[1].Collection[0].Is64BitCompatible);
        // A second call on the same download yields the same groups, so the browse data can be
        // read more than once.
        Assert.Equal(browse, PackageHandler.Bare.GetBrowseData(download), (x, y) => x.Key.Equals(y.Key));
    }

    [Fact]
    public void TemporaryStreamMovesToAFilePastItsThresholdAndDeletesItOnDispose()
    {
        var fileSystem = new MockFileSystem();
        // Starts with 3 bytes and a threshold of 8. Seeking to the end and writing 10 bytes makes
        // 13, which is past the threshold, so the data moves into a single file.
        var stream = new TemporaryStream(new byte[] { 1, 2, 3 }, fileSystem, 8);
        stream.Seek(0, SeekOrigin.End);

        stream.Write(new byte[10], 0, 10);

        Assert.Single(fileSystem.AllFiles);
        stream.Position = 0;
        // The first three bytes survive the move and are followed by the zeros written after them.
        Assert.Equal(new byte[] { 1, 2, 3, 0 }, new BinaryReader(stream).ReadBytes(4));
        Assert.Equal(13, stream.Length);
        stream.Dispose();
        // Disposing the stream deletes its backing file.
        Assert.Empty(fileSystem.AllFiles);
    }
}
