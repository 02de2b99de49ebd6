// A .package file is a zip archive. Its metadata section is these root entries (names case-insensitive);
// every other entry is content:
//   manifest.xml                          the package manifest, root element <Package> (below)
//   certificate.cer, tsa.cer              signer and timestamp authority certificates (DER)
//   timestamp.tsr                         RFC 3161 timestamp response
//   license[.culture].html                license agreement
//   info[.culture].html                   HTML page shown after installation
//   thirdpartylicenses[.culture].zip      third-party licenses (a zip holding an .html)
//   releasenotes.zip, teasernotes.zip     "Release Notes/…" and "Teaser Notes/…" HTML files
// A metadata download is a zip of just these entries (FullPackageAnalyzer builds it from a .package).
// The manifest: <Package>
//   <General> Id, Id2, Version, Name, Description, Vendor, Copyright, RequiredInstallerVersion,
//             LanguageModelVersion, Is64BitCompatible, Tags/Tag </General>
//   <Strings> String[@Id] with Neutral and Localized[@Culture] </Strings>   a text "$x" refers to String x
//   <References> Reference: Id, Id2, MinimumVersion, MaximumVersion, Optional </References>
//   <Components> Component: Dependencies (MinimumPlugInVersion and MaximumPlugInVersion with PlugIn and
//             Version, MinimumProfile), Items </Components>
// </Package>
// Browse data is XML: a root element with one <Package> element per package version, in the manifest's form.
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Deployment.Common;
using Deployment.Repository.Metadata;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Microsoft.Extensions.Logging;

namespace Deployment.Repository.Package;

/// <summary>
/// Ordering of packages (keys by GUID, then Id2; versions by <see cref="SemanticVersionComparer"/>) and the
/// readers of package metadata and browse data. Readers throw <see cref="InvalidDataException"/> (or an XML or
/// format error) when the metadata is broken.
/// </summary>
public class PackageHandler : IArtifactHandler<PackageKey, SemanticVersion>
{
    private const string ManifestEntry = "manifest.xml";

    private static readonly string[] MetadataStems =
        ["manifest", "certificate", "tsa", "timestamp", "license", "info", "thirdpartylicenses", "releasenotes", "teasernotes"];

    private readonly IEnvironment? _environment;

    /// <summary>
    /// A handler without an environment, for comparisons and reading.
    /// </summary>
    public static PackageHandler Bare { get; } = new(null);

    public PackageHandler(IEnvironment? environment)
    {
        _environment = environment;
    }

    public IComparer<PackageKey> KeyComparer { get; } = Comparer<PackageKey>.Create(CompareKeys);

    public IComparer<SemanticVersion> VersionComparer => SemanticVersionComparer.Instance;

    /// <summary>
    /// Whether a .package entry belongs to the metadata section.
    /// </summary>
    internal static bool IsMetadataEntry(string entryName) =>
        !entryName.Contains('/') && !entryName.Contains('\\') && entryName.Contains('.') &&
        MetadataStems.Contains(entryName[..entryName.IndexOf('.')], StringComparer.OrdinalIgnoreCase);

    public XDocument GetPackageManifestXml(RepositoryMetadataDownload metadataDownload)
    {
        var content = ReadMetadata(metadataDownload, zip => ReadEntry(zip, ManifestEntry))
            ?? throw new InvalidDataException($"The package metadata holds no {ManifestEntry}.");
        var document = XDocument.Load(new MemoryStream(content));
        return document.Root?.Name == "Package" ? document : throw new InvalidDataException("The manifest's root element is not Package.");
    }

    public PackageManifest GetPackageManifest(RepositoryMetadataDownload metadataDownload) =>
        ReadManifest(GetPackageManifestXml(metadataDownload).Root!);

    public CertificateInfo? GetCertificateInfo(RepositoryMetadataDownload metadataDownload) =>
        ReadMetadata(metadataDownload, zip => ReadEntry(zip, "certificate.cer") is { } certificate
            ? new CertificateInfo
            {
                Certificate = certificate,
                TsaCertificate = ReadEntry(zip, "tsa.cer"),
                TsaTimestamp = ReadEntry(zip, "timestamp.tsr"),
            }
            : null);

    public LocalizedStreamTable? GetLicenseAgreement(RepositoryMetadataDownload metadataDownload) =>
        ReadMetadata(metadataDownload, zip => ReadLocalized(zip, "license", "html"));

    public LocalizedStreamTable? GetHtml(RepositoryMetadataDownload metadataDownload) =>
        ReadMetadata(metadataDownload, zip => ReadLocalized(zip, "info", "html"));

    public LocalizedStreamTable? GetThirdPartyLicenses(RepositoryMetadataDownload metadataDownload) =>
        ReadMetadata(metadataDownload, zip => ReadLocalized(zip, "thirdpartylicenses", "zip"));

    public bool HasThirdPartyLicenses(RepositoryMetadataDownload metadataDownload) => GetThirdPartyLicenses(metadataDownload) != null;

    public Stream? GetReleaseNotes(RepositoryMetadataDownload metadataDownload) => OpenEntry(metadataDownload, "releasenotes.zip");

    public Stream? GetTeaserNotes(RepositoryMetadataDownload metadataDownload) => OpenEntry(metadataDownload, "teasernotes.zip");

    /// <summary>
    /// General/Is64BitCompatible of the manifest; false when it is missing.
    /// </summary>
    public bool Is64BitCompatible(RepositoryMetadataDownload metadataDownload) =>
        Is64Bit(GetPackageManifestXml(metadataDownload).Root!.Element("General"));

    public SemanticVersion? GetLanguageModelVersion(RepositoryMetadataDownload metadataDownload) =>
        ReadVersion(GetPackageManifestXml(metadataDownload).Root!.Element("General")?.Element("LanguageModelVersion"));

    /// <summary>
    /// General/Tags/Tag of the manifest; empty when there are none.
    /// </summary>
    public ICollection<string> GetTags(RepositoryMetadataDownload metadataDownload) =>
        ReadTags(GetPackageManifestXml(metadataDownload).Root!.Element("General"));

    /// <summary>
    /// Groups the browse data by key (keys and versions in ascending order). A package entry that cannot be
    /// read is left out and logged.
    /// </summary>
    public List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> GetBrowseData(RepositoryBrowseDataDownload download)
    {
        var document = download.Read(stream => XDocument.Load(stream));
        var entries = new List<PackageBrowseData>();
        foreach (var package in document.Root?.Elements("Package") ?? [])
        {
            try
            {
                var manifest = ReadManifest(package);
                var general = package.Element("General");
                entries.Add(new PackageBrowseData(manifest.Key, manifest.Version)
                {
                    Name = manifest.Name,
                    Description = manifest.Description,
                    Vendor = manifest.Vendor,
                    Copyright = manifest.Copyright,
                    RequiredInstallerVersion = manifest.RequiredInstallerVersion,
                    References = manifest.References,
                    Components = manifest.Components,
                    Tags = ReadTags(general),
                    Is64BitCompatible = Is64Bit(general),
                    LanguageModelVersion = ReadVersion(general?.Element("LanguageModelVersion")),
                });
            }
            catch (Exception e) when (e is InvalidDataException or FormatException)
            {
                _environment?.Logger.LogWarning(e, "Skipped an unreadable package in the browse data.");
            }
        }
        return ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>.Group(entries, this);
    }

    private static int CompareKeys(PackageKey? x, PackageKey? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        var result = Nullable.Compare(x.Id, y.Id);
        return result != 0 ? result : string.CompareOrdinal(x.Id2, y.Id2);
    }

    private static PackageManifest ReadManifest(XElement package)
    {
        var general = package.Element("General");
        return new PackageManifest
        {
            Key = ReadKey(general),
            Version = ReadVersion(general?.Element("Version")) ?? throw new InvalidDataException("The manifest has no General/Version."),
            Name = ReadText(package, general?.Element("Name")),
            Description = ReadText(package, general?.Element("Description")),
            Vendor = ReadText(package, general?.Element("Vendor")),
            Copyright = ReadText(package, general?.Element("Copyright")),
            RequiredInstallerVersion = ReadVersion(general?.Element("RequiredInstallerVersion")),
            References = package.Element("References")?.Elements("Reference").Select(reference => new PackageReference
            {
                Key = ReadKey(reference),
                MinimumVersion = ReadVersion(reference.Element("MinimumVersion")),
                MaximumVersion = ReadVersion(reference.Element("MaximumVersion")),
                Optional = (bool?)reference.Element("Optional") ?? false,
            }).ToList() ?? [],
            Components = package.Element("Components")?.Elements("Component").Select(component => new PackageComponent
            {
                Dependencies = component.Element("Dependencies")?.Elements().Select(ReadDependency).OfType<PackageDependency>().ToList() ?? [],
            }).ToList() ?? [],
        };
    }

    /// <summary>
    /// Unknown dependency kinds give null and are left out.
    /// </summary>
    private static PackageDependency? ReadDependency(XElement dependency) => dependency.Name.LocalName switch
    {
        "MinimumPlugInVersion" => new MinimumPlugInVersionDependency { PlugIn = ReadGuid(dependency.Element("PlugIn")), Version = RequiredVersion(dependency) },
        "MaximumPlugInVersion" => new MaximumPlugInVersionDependency { PlugIn = ReadGuid(dependency.Element("PlugIn")), Version = RequiredVersion(dependency) },
        "MinimumProfile" => new MinimumProfileDependency(),
        _ => null,
    };

    private static SemanticVersion RequiredVersion(XElement element) =>
        ReadVersion(element.Element("Version")) ?? throw new InvalidDataException($"{element.Name} has no Version.");

    private static PackageKey ReadKey(XElement? element)
    {
        var id = element?.Element("Id");
        var id2 = element?.Element("Id2")?.Value.Trim();
        return new PackageKey
        {
            Id = string.IsNullOrWhiteSpace(id?.Value) ? null : ReadGuid(id),
            Id2 = string.IsNullOrEmpty(id2) ? null : id2,
        };
    }

    private static Guid ReadGuid(XElement? element) =>
        Guid.TryParse(element?.Value, out var guid) ? guid : throw new InvalidDataException($"'{element?.Value}' is not a GUID.");

    /// <summary>
    /// Null when the element is missing or empty; throws when it holds no version.
    /// </summary>
    private static SemanticVersion? ReadVersion(XElement? element)
    {
        var text = element?.Value.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return SemanticVersion.TryParse(text, out var version) ? version : throw new InvalidDataException($"'{text}' is not a version.");
    }

    private static bool Is64Bit(XElement? general) => (bool?)general?.Element("Is64BitCompatible") ?? false;

    private static ICollection<string> ReadTags(XElement? general) =>
        general?.Element("Tags")?.Elements("Tag").Select(tag => tag.Value.Trim()).ToList() ?? [];

    /// <summary>
    /// A text, or with a leading '$' the String of that id from the package's Strings.
    /// </summary>
    private static LocalizedStringTable? ReadText(XElement package, XElement? element)
    {
        if (element == null) return null;
        var text = element.Value;
        var entry = text.StartsWith('$')
            ? package.Element("Strings")?.Elements("String").FirstOrDefault(s => (string?)s.Attribute("Id") == text[1..])
            : null;
        if (entry == null) return new LocalizedStringTable(text);
        return new LocalizedStringTable(
            entry.Element("Neutral")?.Value ?? "",
            entry.Elements("Localized").Where(l => l.Attribute("Culture") != null)
                .GroupBy(l => (string)l.Attribute("Culture")!).ToDictionary(g => g.Key, g => g.First().Value));
    }

    private static T ReadMetadata<T>(RepositoryMetadataDownload metadataDownload, Func<ZipArchive, T> read)
    {
        ArgumentNullException.ThrowIfNull(metadataDownload);
        return metadataDownload.Read(stream =>
        {
            using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
            return read(zip);
        });
    }

    private static Stream? OpenEntry(RepositoryMetadataDownload metadataDownload, string name) =>
        ReadMetadata(metadataDownload, zip => ReadEntry(zip, name)) is { } content ? new MemoryStream(content, false) : null;

    private static byte[]? ReadEntry(ZipArchive zip, string name) =>
        zip.Entries.FirstOrDefault(e => string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase)) is { } entry ? ReadAll(entry) : null;

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var source = entry.Open();
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// "{stem}.{extension}" is the neutral document, "{stem}.{culture}.{extension}" a translation; null when
    /// there is neither.
    /// </summary>
    private static LocalizedStreamTable? ReadLocalized(ZipArchive zip, string stem, string extension)
    {
        var pattern = new Regex($@"^{stem}(?:\.([^./\\]+))?\.{extension}$", RegexOptions.IgnoreCase);
        byte[]? neutral = null;
        var localized = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            var match = pattern.Match(entry.FullName);
            if (!match.Success) continue;
            if (match.Groups[1].Success) localized[match.Groups[1].Value] = ReadAll(entry);
            else neutral = ReadAll(entry);
        }
        return neutral == null && localized.Count == 0 ? null : new LocalizedStreamTable(neutral, localized);
    }
}
