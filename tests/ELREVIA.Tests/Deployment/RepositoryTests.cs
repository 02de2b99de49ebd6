/*
 * Lays out a small setup and package repository on disk and checks that setup and package
 * repositories, built from a JSON configuration, serve it through both the file-system and the
 * zip-archive storage. The checks cover keys, versions, content, metadata, browse data, ETag
 * short-cuts and unknown artifacts. Two more tests cover the update service, which compares an
 * in-memory storage against a baseline, and the scheduler. Each test instance owns one temporary
 * folder, which Dispose deletes; LayOut must fill it before the builders read the configuration.
 */
using System.IO.Abstractions;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Text;
using System.Text.Json;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Setup;
using Deployment.Repository.Versioning;
using Deployment.Storage.FileSystem;
using Deployment.Storage.InMemory;
using Deployment.Storage.S3;
using Deployment.Storage.ZipArchive;
using Deployment.UpdateScheduler;
using Deployment.UpdateScheduler.Services.UpdateScheduler.Implementation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ELREVIA.Tests.Deployment;

public sealed class RepositoryTests : IDisposable
{
    private const string PackageGuid = "0b5f8f5e-4a7e-4a55-9c35-0a8f0b7d9e11";
    /// <summary>
    /// Shared by every test: a real file system, no logging and no HTTP, so any storage that asks
    /// for a client fails with NotSupportedException.
    /// </summary>
    private static readonly IEnvironment Environment = new TestEnvironment();
    /// <summary>
    /// CreateTempSubdirectory adds a random suffix to the prefix, so each test instance gets its
    /// own folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("repository-tests").FullName;

    /// <summary>
    /// The recursive delete also removes the zip that LayOut writes beside the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    // Two setups and two versions of one package in the layout of README "Local repositories"; returns the
    // repository configuration naming a storage of the given type.
    private Stream LayOut(string type)
    {
        var root = Path.Combine(_folder, "repository");
        void Write(string path, byte[] content)
        {
            // Creating the parent first lets nested folders such as the ones with spaces exist;
            // CreateDirectory does nothing when the folder is already there, so several files can
            // share one folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllBytes(Path.Combine(root, path), content);
        }
        Write("setups/TorlaRix/64/2024/1.0.100/setup.exe", "64-bit setup"u8.ToArray());
        Write("setups/TorlaRix/32/3.5 SP18/2.1.7 Beta 2/setup.exe", "32-bit setup"u8.ToArray());
        // Versions are written newest first, so the ascending order asserted in the theory is not
        // just the order of writing.
        foreach (var version in new[] { "2.0", "1.0" })
        {
            // Each package is a zip whose manifest repeats the GUID, the second id and the version
            // that its path carries.
            Write($"packages/{PackageGuid}/Demo/{version}.package", PackageHandlerTests.Zip(
                ("manifest.xml", $"<Package><General><Id>{PackageGuid}</Id><Id2>Demo</Id2><Version>{version}</Version></General></Package>"),
                ("Plugins/Demo.dll", "binary")));
        }
        // For the zip storage the whole tree is packed next to the folder and the configuration
        // points at the archive, so both storage types serve identical content.
        if (type == "ZipArchive")
        {
            // CreateFromDirectory packs the folder's contents without the folder itself, so
            // entries start with "setups/" and "packages/" just as the plain paths do.
            ZipFile.CreateFromDirectory(root, root + ".zip");
            root += ".zip";
        }
        // Serialises to Repositories → Releases → Storage; the section name "Releases" becomes the
        // repository name asserted in the theory.
        var configuration = new { Repositories = new { Releases = new { Storage = new { Type = type, Path = root } } } };
        return new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(configuration));
    }

    // Registers the storages the way the installer's repository providers do.
    private static async Task<TRepository> BuildAsync<TKey, TVersion, TRepository>(RepositoryBuilderBase<TKey, TVersion, TRepository> builder)
        where TRepository : IRepository<TKey, TVersion>
    {
        // All storage types are registered whatever the configuration names; the configured Type
        // picks the one that is used.
        builder.ConfigureStorages(storages => storages.UseFileSystem().UseZipArchive().UseInMemory().UseS3());
        // The configuration names one repository, so each builder must yield exactly one.
        return Assert.Single(await builder.BuildAsync());
    }

    [Theory]
    [InlineData("FileSystem")]
    [InlineData("ZipArchive")]
    public async Task ARepositoryServesTheSetupsAndPackagesOfItsStorage(string type)
    {
        var configuration = new ConfigurationBuilder().AddJsonStream(LayOut(type)).Build();
        await using var setups = await BuildAsync(new SetupRepositoryBuilder(configuration, Environment));
        await using var packages = await BuildAsync(new PackageRepositoryBuilder(configuration, Environment));

        Assert.Equal("Releases", setups.Name);
        var setupKeys = await setups.EnumerateKeys().ToList();
        // Keys come back ordered with the 32-bit one first, so setupKeys[0] is the "3.5 SP18"
        // setup.
        Assert.Equal(new[] { "32 3.5 SP18", "64 2024" }, setupKeys.Select(key => $"{key.Bit} {key.Generation}"));
        var setup = Assert.Single(await setups.EnumerateVersions(setupKeys[0]).ToList());
        // The version folder 2.1.7 Beta 2 is read as patch 2, hotfix 1 and build 7: the
        // generation's SP18 becomes the third part and patch and hotfix join into 21, with the
        // annotation kept at the end.
        Assert.Equal("TorlaRix 3.5.18.21 Build 7 Beta 2", setup.ToString());
        using (var content = await setups.GetContentAsync(setup.Key, setup.Version))
        {
            Assert.Equal("32-bit setup", content!.Read(stream => new StreamReader(stream).ReadToEnd()));
        }
        using (var metadata = await setups.GetMetadataAsync(setup.Key, setup.Version))
        {
            // The layout writes only setup.exe, yet metadata exists and carries the annotation
            // taken from the folder name.
            Assert.Contains("<Annotation>Beta 2</Annotation>", metadata!.Read(stream => new StreamReader(stream).ReadToEnd()));
        }
        // The raw browse-data artifact is decoded into groups, one per key and in the same order
        // as EnumerateKeys.
        var setupBrowseData = SetupHandler.Bare.GetBrowseData(await setups.GetBrowseDataAsync());
        Assert.Equal(setupKeys, setupBrowseData.Select(group => group.Key));
        Assert.Equal(setup.Version, Assert.Single(setupBrowseData[0].Collection).Version);

        var packageKey = Assert.Single(await packages.EnumerateKeys().ToList());
        // The GUID folder becomes Id and the "Demo" folder becomes Id2.
        Assert.Equal((new Guid(PackageGuid), "Demo"), (packageKey.Id!.Value, packageKey.Id2));
        Assert.Equal(new[] { "1.0", "2.0" }, await packages.EnumerateVersions(packageKey).Select(id => id.Version.ToString()).ToList());
        // The file is named 2.0 but is requested as 2.0.0, so lookup compares versions rather than
        // file names.
        using (var metadata = await packages.GetMetadataAsync(packageKey, new SemanticVersion("2.0.0")))
        {
            // The manifest version prints as "2.0", so it keeps the form of the manifest text
            // rather than the requested 2.0.0.
            Assert.Equal("2.0", packages.PackageHandler.GetPackageManifest(metadata!).Version.ToString());
        }
        var browseData = await packages.GetBrowseDataAsync();
        Assert.Equal(new[] { "1.0", "2.0" }, Assert.Single(PackageHandler.Bare.GetBrowseData(browseData)).Collection.Select(entry => entry.Version.ToString()));

        // Unchanged artifacts are not sent again: the same browse data instance, no content for a current ETag.
        Assert.Same(browseData, await packages.GetBrowseDataAsync(browseData.ETag));
        // Asking again with the ETag of the content just fetched returns null instead of a second
        // copy.
        using (var content = await packages.GetContentAsync(packageKey, new SemanticVersion("1.0")))
        {
            Assert.Null(await packages.GetContentAsync(packageKey, new SemanticVersion("1.0"), content!.ETag));
        }

        // No 3.0 package was written, and only the 2024 generation exists for the 64-bit setup.
        await Assert.ThrowsAsync<RepositoryNoSuchArtifactException>(() => packages.GetContentAsync(packageKey, new SemanticVersion("3.0")));
        await Assert.ThrowsAsync<RepositoryNoSuchArtifactException>(() =>
            setups.GetMetadataAsync(new SetupKey { Product = "TorlaRix", Bit = 64, Generation = "2025" }, setup.Version));
    }

    [Fact]
    public async Task TheUpdateServiceReportsEachVersionNewerThanTheBaselineOnce()
    {
        // The "_" folder stands for an empty GUID, so these keys carry only Id2, matching the
        // baseline keys built below.
        var storage = new InMemoryStorage();
        void Put(string id2, string version) => storage.Put($"packages/_/{id2}/{version}.package", []);
        Put("A", "1.0");
        Put("A", "1.5");
        Put("B", "2.0");
        await using var repository = new PackageRepository("Releases", Environment, storage);
        // With a 24-hour interval the periodic check cannot come round again during the test, so
        // any later check comes only from ForceCheckNow.
        using var service = new UpdateService<PackageKey, SemanticVersion>(Environment, new UpdateScheduler(NullLogger<UpdateScheduler>.Instance), TimeSpan.FromHours(24));
        var baseline = service.CreateUpdateBaseline(repository);
        baseline.Add(new PackageId(new PackageKey { Id2 = "A" }, new SemanticVersion("1.0")));
        baseline.Add(new PackageId(new PackageKey { Id2 = "B" }, new SemanticVersion("2.0")));
        // Replay together with Connect starts one subscription and records every update, so
        // FirstAsync and the later Take(2) both see the first update.
        var updates = service.ObserveUpdates(repository, baseline).Replay();
        using var connection = updates.Connect();

        // Waiting for the first report (A 1.5) before adding B 3.0 means B 3.0 can only come from
        // the forced check.
        await updates.FirstAsync().Timeout(TimeSpan.FromSeconds(10));
        Put("B", "3.0");
        service.ForceCheckNow(repository);

        // Take(2) replays A 1.5 and then receives B 3.0; if the forced check reported A 1.5 again,
        // the second item would be A 1.5 and the assertion would fail.
        var found = await updates.Take(2).Timeout(TimeSpan.FromSeconds(10)).ToList();
        Assert.Equal(new[] { "A 1.5", "B 3.0" }, found.Select(id => id.ToString()));
    }

    [Fact]
    public async Task TheSchedulerRunsAJobOnlyWhileStarted()
    {
        var scheduler = new UpdateScheduler(NullLogger<UpdateScheduler>.Instance);
        // The job runs on another thread, hence Interlocked.
        var runs = 0;
        var ran = new TaskCompletionSource();
        // The interval is an hour, but the job is awaited within ten seconds of StartAsync, so the
        // scheduler runs it once straight away on start.
        using var job = scheduler.Schedule(TimeSpan.FromHours(1), _ =>
        {
            Interlocked.Increment(ref runs);
            ran.TrySetResult();
            return Task.CompletedTask;
        });
        // Gives a job that ignores the unstarted state time to run, which would break the zero
        // count.
        await Task.Delay(50);
        Assert.Equal(0, runs);

        await scheduler.StartAsync(CancellationToken.None);
        await ran.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Stopping before the count means the single run is the whole result.
        await scheduler.StopAsync(CancellationToken.None);

        Assert.Equal(1, runs);
    }

    private sealed class TestEnvironment : IEnvironment
    {
        public IFileSystem FileSystem { get; } = new FileSystem();
        public ILogger Logger => NullLogger.Instance;
        /// <summary>
        /// None of the storages used here needs HTTP, so a call would surface at once as an
        /// exception.
        /// </summary>
        public HttpClient GetHttpClient(Uri baseAddress) => throw new NotSupportedException();
    }
}
