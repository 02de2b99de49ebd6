/*
 * Sets up a mock file system with four setups under /releases and one under /archive, an open
 * in-memory SQLite database for the search index, and a crawler over both repositories. It then
 * checks what a search service bound to the "Releases" repository returns. SearchAsync turns each
 * JSON criteria object into a SetupSearchCriteria, waits for the search database to be initialized
 * and returns the ids as trimmed text. The crawler and database are shared by every search within
 * one test, so a later crawl changes what the next search sees.
 */
using System.IO.Abstractions;
using System.IO.Abstractions.TestingHelpers;
using System.Reactive.Linq;
using Deployment.Common;
using Deployment.Repository.Setup;
using Deployment.Search;
using Deployment.Search.Setup;
using Deployment.Search.Setup.SearchCriteria;
using Deployment.Storage.FileSystem;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace ELREVIA.Tests.Search;

public sealed class SetupSearchTests : IDisposable
{
    private readonly TestEnvironment _environment = new();
    /// <summary>
    /// An in-memory SQLite database lives only as long as its connection is open, so this one
    /// connection is kept for the whole test and Dispose discards the index.
    /// </summary>
    private readonly SqliteConnection _database = new("Data Source=:memory:");
    private readonly LocalSetupSearchCrawler _crawler;

    public SetupSearchTests()
    {
        // Two repositories in the README layout; searches are made in "Releases".
        foreach (var setup in new[] { "TorlaRix/64/2024/1.0.100", "TorlaRix/64/2024/2.1.120 Beta 2", "TorlaRix/32/3.5 SP18/2.1.7", "Viewer/64/2024/1.0.100" })
        {
            AddSetup("releases", setup);
        }
        // The archive setup is crawled too, but no search is made in "Archive", so TorlaRix 2023
        // build 1 never appears in the expected results.
        AddSetup("archive", "TorlaRix/64/2023/1.0.1");
        // The connection is opened before the context provider is built, so the in-memory database
        // exists for every context created over it.
        _database.Open();
        var provider = new SetupSearchDbContextProvider(new DbContextOptionsBuilder().UseSqlite(_database).Options);
        var repositories = new Repositories
        {
            new SetupRepository("Releases", _environment, new FileSystemStorage(_environment.FileSystem, "/releases")),
            new SetupRepository("Archive", _environment, new FileSystemStorage(_environment.FileSystem, "/archive")),
        };
        _crawler = new LocalSetupSearchCrawler(repositories, Options.Create(new LocalSearchCrawlerOptions()), provider, _environment);
    }

    public void Dispose() => _database.Dispose();

    /// <summary>
    /// Each setup is one file: for example "Viewer/64/2024/1.0.100" under "releases" becomes
    /// /releases/setups/Viewer/64/2024/1.0.100/setup.exe, below the "/releases" storage root.
    /// </summary>
    private void AddSetup(string root, string setup) => _environment.FileSystem.AddFile($"/{root}/setups/{setup}/setup.exe", new MockFileData("setup"));

    private async Task<string[]> SearchAsync(params string[] criteria)
    {
        var service = new LocalSetupSearchService("Releases", _crawler) { WaitForInitialization = true };
        var ids = await service.Search(criteria.Select(json =>
        {
            var setupCriteria = new SetupSearchCriteria();
            // Each criterion is a JSON object of string values; "{}" gives an empty dictionary,
            // which the test data expects to match nothing.
            setupCriteria.MaterializeFromDictionary(JsonConvert.DeserializeObject<Dictionary<string, string>>(json)!, SetupHandler.Bare);
            return setupCriteria;
        }).ToArray()).ToList();
        Assert.True(service.IsSearchDatabaseInitialized);
        // Trailing whitespace in an id's text is dropped so it compares exactly with the expected
        // strings.
        return ids.Select(id => id.ToString().TrimEnd()).ToArray();
    }

    // The first waiting search crawls the repositories; each criterion gives its matches newest first.
    [Theory]
    [InlineData("""{"product":"torla*"}""", "TorlaRix 64 2024.2.1 Build 120 Beta 2|TorlaRix 3.5.18.21 Build 7|TorlaRix 64 2024.1.0 Build 100")]
    [InlineData("""{"generation":"3.5.18"}""", "TorlaRix 3.5.18.21 Build 7")]
    [InlineData("""{"generation":"2024","bit":"64","product":"Viewer"}""", "Viewer 64 2024.1.0 Build 100")]
    [InlineData("""{"bit":"32"}""", "TorlaRix 3.5.18.21 Build 7")]
    [InlineData("""{"patch":"2","hotfix":"1"}""", "TorlaRix 64 2024.2.1 Build 120 Beta 2|TorlaRix 3.5.18.21 Build 7")]
    [InlineData("""{"build":"7"}""", "TorlaRix 3.5.18.21 Build 7")]
    [InlineData("""{"annotation":"BETA 2"}""", "TorlaRix 64 2024.2.1 Build 120 Beta 2")]
    [InlineData("""{"product":"Nothing"}""", "")]
    [InlineData("""{"build":"100","patch":"2"}""", "")]
    [InlineData("""{}""", "")]
    public async Task CriteriaFindTheCrawledSetups(string criteria, string expected)
    {
        // Ids are joined with "|", so a search with no match compares equal to the empty string.
        Assert.Equal(expected, string.Join("|", await SearchAsync(criteria)));
    }

    [Fact]
    public async Task ACrawlDropsRemovedSetupsAndAddsNewOnes()
    {
        await _crawler.CrawlAsync();
        _environment.FileSystem.RemoveFile("/releases/setups/Viewer/64/2024/1.0.100/setup.exe");
        AddSetup("releases", "Viewer/64/2024/1.1.200");
        // The second crawl must notice both the removed Viewer 1.0.100 file and the new 1.1.200
        // one.
        await _crawler.CrawlAsync();

        // "bit 32" and "build 7" both match the same setup, yet it appears once, so a match
        // repeated across criteria is listed only once.
        Assert.Equal(["Viewer 64 2024.1.1 Build 200", "TorlaRix 3.5.18.21 Build 7"],
            await SearchAsync("""{"product":"viewer"}""", """{"bit":"32"}""", """{"build":"7"}"""));
    }

    private sealed class Repositories : List<ISetupRepository>, ISetupRepositoryCollection;

    private sealed class TestEnvironment : IEnvironment
    {
        public MockFileSystem FileSystem { get; } = new();
        /// <summary>
        /// The explicit implementation hands the mock out as IFileSystem, while the tests keep the
        /// MockFileSystem type for AddFile and RemoveFile.
        /// </summary>
        IFileSystem IEnvironment.FileSystem => FileSystem;
        public ILogger Logger => NullLogger.Instance;
        /// <summary>
        /// Any HTTP use by the code under test fails with NotSupportedException, so these tests
        /// stay on the mock file system.
        /// </summary>
        public HttpClient GetHttpClient(Uri baseAddress) => throw new NotSupportedException();
    }
}
