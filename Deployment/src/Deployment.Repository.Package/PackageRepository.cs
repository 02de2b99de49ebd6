using System.Xml;
using System.Xml.Linq;
using Deployment.Common;
using Deployment.Repository.Internal;
using Deployment.Repository.Package.Source;
using Deployment.Repository.Versioning;
using Deployment.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Deployment.Repository.Package;

/// <summary>
/// Packages stored as "packages/{Id}/{Id2}/{Version}.package", with "_" for a key part that is not set (the GUID
/// in its lower-case "D" form). The metadata is the package's metadata section (see <see cref="FullPackageAnalyzer"/>);
/// the browse data is a &lt;Packages&gt; element holding each package's manifest root.
/// </summary>
public class PackageRepository : StorageRepository<PackageKey, SemanticVersion>, IPackageRepository
{
    public const string Extension = ".package";
    private const string NotSet = "_";

    public PackageRepository(string name, IEnvironment environment, IStorage storage)
        : base(name, environment, storage)
    {
        PackageHandler = new PackageHandler(environment);
    }

    public PackageHandler PackageHandler { get; }

    public override IArtifactHandler<PackageKey, SemanticVersion> ArtifactHandler => PackageHandler;

    protected override string Root => "packages/";

    protected override string BrowseDataRoot => "Packages";

    /// <summary>
    /// A key of a GUID without Id2 (as the installer's callers pass an add-on) names the package of that GUID.
    /// </summary>
    protected override string KeyFolder(PackageKey key) =>
        key is { Id: not null, Id2: null } ? $"{Root}{key.Id}/" : $"{Root}{key.Id?.ToString() ?? NotSet}/{key.Id2 ?? NotSet}/";

    protected override bool Matches(PackageKey requested, PackageKey stored) =>
        requested is { Id: not null, Id2: null } ? stored.Id == requested.Id : base.Matches(requested, stored);

    protected override ArtifactId<PackageKey, SemanticVersion>? ParsePath(string path)
    {
        var parts = path.Split('/');
        Guid guid = default;
        if (parts.Length != 4 || !parts[3].EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ||
            !SemanticVersion.TryParse(parts[3][..^Extension.Length], out var version) ||
            (parts[1] != NotSet && !Guid.TryParse(parts[1], out guid)) || parts[1] == NotSet && parts[2] == NotSet)
        {
            return null;
        }
        var key = new PackageKey { Id = parts[1] == NotSet ? null : guid, Id2 = parts[2] == NotSet ? null : parts[2] };
        return new PackageId(key, version);
    }

    protected override async Task<Stream> CreateMetadataAsync(ArtifactId<PackageKey, SemanticVersion> id, StorageItem item, AsyncContext context)
    {
        await using var package = await OpenAsync(item, context).ConfigureAwait(false);
        var (_, metadata) = await FullPackageAnalyzer.AnalyzeAsync(package, Environment.FileSystem, context.CancellationToken).ConfigureAwait(false);
        metadata.Position = 0;
        return metadata;
    }

    /// <summary>
    /// The manifest's root; a package that cannot be read is left out and logged.
    /// </summary>
    protected override async Task<XElement?> CreateBrowseEntryAsync(ArtifactId<PackageKey, SemanticVersion> id, StorageItem item, CancellationToken cancellationToken)
    {
        var context = new AsyncContext(null, cancellationToken);
        try
        {
            var metadata = await CreateMetadataAsync(id, item, context).ConfigureAwait(false);
            using var download = await RepositoryMetadataDownload.CreateFromStreamAsync(metadata, item.ETag, Environment.FileSystem, context).ConfigureAwait(false);
            return PackageHandler.GetPackageManifestXml(download).Root;
        }
        catch (Exception e) when (e is InvalidDataException or XmlException)
        {
            Environment.Logger.LogWarning(e, "Left the unreadable package {Path} out of the browse data of {Name}.", item.Path, Name);
            return null;
        }
    }
}

/// <summary>
/// Builds <see cref="PackageRepository"/> instances from a repository configuration (see <see cref="RepositoryBuilderBase{TKey,TVersion,TRepository}"/>).
/// </summary>
public class PackageRepositoryBuilder : RepositoryBuilderBase<PackageKey, SemanticVersion, IPackageRepository>
{
    public PackageRepositoryBuilder(IConfiguration configuration, IEnvironment environment) : base(configuration, environment)
    {
    }

    protected override IPackageRepository CreateRepository(string name, IStorage storage) =>
        new PackageRepository(name, Environment, storage);
}
