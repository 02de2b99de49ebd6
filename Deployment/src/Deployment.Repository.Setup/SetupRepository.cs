/*
 * Maps stored setup files to setup ids and back, and describes each setup by an XML element built
 * from its id alone. ParsePath reads a storage path into a key and a version, KeyFolder writes the
 * key part of that path, and ToXml turns an id into the Setup element that serves as both metadata
 * and browse entry. The builder makes a repository for each name and storage it is given. The
 * extension on SetupHandler reads the browse data back into keys and versions and groups them by
 * the handler's ordering.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Storage;
using Microsoft.Extensions.Configuration;

namespace Deployment.Repository.Setup;

/// <summary>
/// Setups stored as "setups/{Product}/{Bit}/{Generation}/{Patch}.{Hotfix}.{Build}[ {Annotation}]/setup.exe".
/// The metadata is the setup's id as a &lt;Setup&gt; element (Product, Bit, Generation, Patch, Hotfix, Build,
/// Annotation); the browse data is a &lt;Setups&gt; element holding one such element per setup.
/// </summary>
public class SetupRepository : StorageRepository<SetupKey, SetupVersion>, ISetupRepository
{
    /// <summary>
    /// A path parses as a setup only when its last part is exactly this name.
    /// </summary>
    public const string ContentFile = "setup.exe";

    /// <summary>
    /// "12.3.456 beta" gives Patch 12, Hotfix 3, Build 456 and Annotation "beta"; the annotation
    /// follows a single blank and may be absent.
    /// </summary>
    private static readonly Regex VersionFolder = new(@"^(\d+)\.(\d+)\.(\d+)(?: (.+))?$");

    public SetupRepository(string name, IEnvironment environment, IStorage storage)
        : base(name, environment, storage)
    {
        SetupHandler = new SetupHandler(environment);
    }

    public SetupHandler SetupHandler { get; }

    public override IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler;

    protected override string Root => "setups/";

    protected override string BrowseDataRoot => "Setups";

    /// <summary>
    /// Product "X", Bit 64 and Generation "2024" give "setups/X/64/2024/".
    /// </summary>
    protected override string KeyFolder(SetupKey key) => $"{Root}{key.Product}/{key.Bit}/{key.Generation}/";

    protected override ArtifactId<SetupKey, SetupVersion>? ParsePath(string path)
    {
        var parts = path.Split('/');
        // A path must have six parts: the root, product, bit, generation, version folder and
        // setup.exe; any other shape gives null.
        if (parts.Length != 6 || parts[5] != ContentFile || !int.TryParse(parts[2], out var bit) || VersionFolder.Match(parts[4]) is not { Success: true } version)
        {
            return null;
        }
        return new SetupId(new SetupKey { Product = parts[1], Bit = bit, Generation = parts[3] }, new SetupVersion
        {
            Patch = int.Parse(version.Groups[1].Value),
            Hotfix = int.Parse(version.Groups[2].Value),
            Build = int.Parse(version.Groups[3].Value),
            Annotation = version.Groups[4].Success ? version.Groups[4].Value : null,
        });
    }

    /// <summary>
    /// The metadata is built from the id alone, as UTF-8 bytes of the Setup element, without
    /// opening the stored setup.
    /// </summary>
    protected override Task<Stream> CreateMetadataAsync(ArtifactId<SetupKey, SetupVersion> id, StorageItem item, AsyncContext context) =>
        Task.FromResult<Stream>(new MemoryStream(Encoding.UTF8.GetBytes(ToXml(id).ToString())));

    /// <summary>
    /// The browse entry is the same element as the metadata, so both have one form.
    /// </summary>
    protected override Task<XElement?> CreateBrowseEntryAsync(ArtifactId<SetupKey, SetupVersion> id, StorageItem item, CancellationToken cancellationToken) =>
        Task.FromResult<XElement?>(ToXml(id));

    /// <summary>
    /// A null Annotation adds no element, which is what GetBrowseData reads back as a null
    /// annotation.
    /// </summary>
    private static XElement ToXml(ArtifactId<SetupKey, SetupVersion> id) => new("Setup",
        new XElement("Product", id.Key.Product), new XElement("Bit", id.Key.Bit), new XElement("Generation", id.Key.Generation),
        new XElement("Patch", id.Version.Patch), new XElement("Hotfix", id.Version.Hotfix), new XElement("Build", id.Version.Build),
        id.Version.Annotation == null ? null : new XElement("Annotation", id.Version.Annotation));
}

/// <summary>
/// Builds <see cref="SetupRepository"/> instances from a repository configuration (see <see cref="RepositoryBuilderBase{TKey,TVersion,TRepository}"/>).
/// </summary>
public class SetupRepositoryBuilder : RepositoryBuilderBase<SetupKey, SetupVersion, ISetupRepository>
{
    public SetupRepositoryBuilder(IConfiguration configuration, IEnvironment environment) : base(configuration, environment)
    {
    }

    protected override ISetupRepository CreateRepository(string name, IStorage storage) =>
        new SetupRepository(name, Environment, storage);
}

public static class SetupHandlerExtensions
{
    /// <summary>
    /// Reads setup browse data, grouped by key (keys and versions in ascending order).
    /// </summary>
    public static List<ArtifactBrowseDataCollectionWithSameKey<SetupKey, SetupVersion, ArtifactBrowseData<SetupKey, SetupVersion>>> GetBrowseData(
        this SetupHandler handler, RepositoryBrowseDataDownload download)
    {
        // Loads the whole browse document before any entry is read.
        var document = download.Read(stream => XDocument.Load(stream));
        // The int casts throw when an element is missing or not a number, so one bad Setup element
        // fails the whole read rather than being skipped; the string casts give null for a missing
        // element.
        return ArtifactBrowseDataCollectionWithSameKey<SetupKey, SetupVersion, ArtifactBrowseData<SetupKey, SetupVersion>>.Group(
            (document.Root?.Elements("Setup") ?? []).Select(setup => new ArtifactBrowseData<SetupKey, SetupVersion>(
                new SetupKey { Product = (string)setup.Element("Product")!, Bit = (int)setup.Element("Bit")!, Generation = (string)setup.Element("Generation")! },
                new SetupVersion
                {
                    Patch = (int)setup.Element("Patch")!,
                    Hotfix = (int)setup.Element("Hotfix")!,
                    Build = (int)setup.Element("Build")!,
                    Annotation = (string?)setup.Element("Annotation"),
                })),
            handler);
    }
}
