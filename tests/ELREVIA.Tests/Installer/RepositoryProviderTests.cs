/*
 * Builds a content root whose custom repository files point both providers at one file-system
 * repository. The repository holds an add-on that needs a library between 1.0 and 1.9, two
 * versions of that library, and one setup. The package tests check dependency resolution within
 * the range, downloads and search order, and that unknown packages come back as null or an empty
 * path. The setup test checks the name of a downloaded setup file and whether setups exist.
 */
using System.IO.Abstractions;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Deployment.Search.Package.SearchCriteria;
using Deployment.Search.Setup.SearchCriteria;
using System.Reactive.Linq;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Services;
using ELREVIA.Tests.Deployment;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Tests.Installer;

public sealed class RepositoryProviderTests : IDisposable
{
    private const string AddOn = "0a1b2c3d-4e5f-4a6b-8c7d-9e0f1a2b3c4d";
    private const string Library = "1b2c3d4e-5f6a-4b7c-9d8e-0f1a2b3c4d5e";
    private readonly string _root = Directory.CreateTempSubdirectory("providers").FullName;
    private readonly HostingEnvironment _host;
    /// <summary>
    /// The third argument is null; nothing here needs HTTP.
    /// </summary>
    private readonly ProductionEnvironment _environment = new(new FileSystem(), NullLogger<ProductionEnvironment>.Instance, null);

    public RepositoryProviderTests()
    {
        _host = new HostingEnvironment { ContentRootPath = Directory.CreateDirectory(Path.Combine(_root, "content")).FullName };
        var repository = Path.Combine(_root, "repository");
        foreach (var kind in new[] { "setup", "package" })
        {
            // With $$ a single brace is literal JSON and {{repository}} inserts the path.
            File.WriteAllText(Path.Combine(_host.ContentRootPath, $"repositories_{kind}.custom.json"),
                $$"""{ "Repositories": { "Releases": { "Storage": { "Type": "FileSystem", "Path": "{{repository}}" } } } }""");
        }

        WritePackage(repository, AddOn, "1.0.0.0", $"<References><Reference><Id>{Library}</Id><MinimumVersion>1.0</MinimumVersion><MaximumVersion>1.9</MaximumVersion></Reference></References>");
        WritePackage(repository, Library, "1.1.0.0", "");
        WritePackage(repository, Library, "2.0.0.0", "");
        var setup = Directory.CreateDirectory(Path.Combine(repository, "setups", "ELREVIA", "64", "3.5 SP19", "6.0.0")).FullName;
        File.WriteAllText(Path.Combine(setup, "setup.exe"), "setup");
    }

    public void Dispose() => Directory.Delete(_root, true);

    private static void WritePackage(string repository, string id, string version, string references)
    {
        // "_" is used as the second-id folder, so these packages have no Id2.
        var folder = Directory.CreateDirectory(Path.Combine(repository, "packages", id, "_")).FullName;
        File.WriteAllBytes(Path.Combine(folder, version + ".package"), PackageHandlerTests.Zip(("manifest.xml",
            $"<Package><General><Id>{id}</Id><Version>{version}</Version><Name>P{version}</Name></General>{references}</Package>")));
    }

    [Fact]
    public async Task PackagesAndTheirDependenciesComeFromTheConfiguredFolder()
    {
        var provider = new PackageRepositoryProvider(_host, NullLogger<PackageRepositoryProvider>.Instance, _environment);
        await provider.StartAsync(default);
        var releases = provider["Releases"];
        var packages = new List<PackageInfo> { new(await provider.GetAddOn(releases, new PackageKey { Id = new Guid(AddOn) }, new SemanticVersion("1.0.0.0"))) };

        // The empty dictionary is passed as the last argument to the resolution.
        Assert.True(await provider.ResolveAllDependenciesAsync(releases, null, packages, new Dictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>>()));

        // Resolution appends exactly one package, marked as a dependency, and as Downloadable
        // because it is only in the repository.
        var library = Assert.Single(packages, p => p.Status.IsDependency);
        Assert.Equal(("1.1.0.0", PackageAvailability.Downloadable), (library.Version.ToString(), library.Status.Availability));
        Assert.True(File.Exists(await provider.GetPackage(releases, library)));
        // After start-up the provider has written repositories_package.json beside the custom
        // file.
        Assert.True(File.Exists(Path.Combine(_host.ContentRootPath, "repositories_package.json")));
        // Search lists both library versions, newest first.
        Assert.Equal(["2.0.0.0", "1.1.0.0"], provider.Search("Releases", new PackageSearchCriteria { Id = Library }).ToEnumerable().Select(id => id.Version.ToString()));
    }

    [Fact]
    public async Task UnknownPackagesAreReportedAsNotFound()
    {
        var provider = new PackageRepositoryProvider(_host, NullLogger<PackageRepositoryProvider>.Instance, _environment);
        await provider.StartAsync(default);
        var key = new PackageKey { Id = Guid.NewGuid() };

        Assert.Null(await provider.GetAddOn(provider["Releases"], key, new SemanticVersion("1.0.0.0")));
        // An unknown package gives an empty path, not null.
        Assert.Equal("", await provider.GetPackage(provider["Releases"], new PackageId(key, new SemanticVersion("1.0.0.0"))));
    }

    [Fact]
    public async Task SetupsAreDownloadedUnderTheirProductName()
    {
        var provider = new SetupRepositoryProvider(_host, NullLogger<SetupRepositoryProvider>.Instance, _environment);
        await provider.StartAsync(default);
        // Patch 6 matches the 6.0.0 folder laid out in the constructor.
        var setup = new SetupId(new SetupKey { Product = "ELREVIA", Bit = 64, Generation = "3.5 SP19" }, new SetupVersion { Patch = 6 });

        var file = await provider.GetSetup(provider["Releases"], setup, targetDir: _root);

        // The file is named by the product id string: generation SP19 and patch 6 give 3.5.19.60.
        Assert.Equal(Path.Combine(_root, "ELREVIA 64 3.5.19.60.exe"), file);
        Assert.True(await provider.SetupExists(provider["Releases"], setup));
        // No folder exists for patch 7.
        Assert.False(await provider.SetupExists(provider["Releases"], new SetupId(setup.Key, new SetupVersion { Patch = 7 })));
        Assert.Single(provider.Search("Releases", new SetupSearchCriteria { Product = "ELREVIA", Bit = 64 }).ToEnumerable());
    }
}
