/*
 * Supplies setup repositories per channel and adds setup-specific operations on top of the shared
 * provider base: saving a setup executable to disk, checking whether a version exists, reading a
 * channel's browse data and searching. The overrides give the base class its config file names,
 * the embedded default config, the repository builder, the empty-repository fallback and the
 * search services. All channels' search services share one crawler whose index lives in an
 * in-memory SQLite connection held by this object from InitializeSearchServices until StopAsync.
 * An optional update scheduler is handed to both the update service and that crawler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Properties;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search;
using Deployment.Search.Setup;
using Deployment.Search.Setup.SearchCriteria;
using Deployment.UpdateScheduler;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The setup repositories of the channels named in "repositories_setup.json" (written from the
    /// embedded default) and "repositories_setup.custom.json" in the content root; a custom channel
    /// replaces a default one of the same name.
    /// </summary>
    public sealed class SetupRepositoryProvider : AbstractRepositoryProvider<ISetupRepository, SetupKey, SetupVersion, SetupSearchCriteria>, ISetupRepositoryProvider
    {
        private readonly IUpdateScheduler _updateScheduler;
        /// <summary>
        /// Set by InitializeSearchServices and nulled by StopAsync; the search index exists only
        /// while this connection is open.
        /// </summary>
        private SqliteConnection _database;

        public SetupRepositoryProvider(IHostEnvironment host, ILogger<SetupRepositoryProvider> logger, IEnvironment environment, IUpdateScheduler updateScheduler = null)
            : base(host, logger, environment)
        {
            _updateScheduler = updateScheduler;
            // Without a scheduler no update service is created, so the provider then runs without
            // scheduled updates.
            if (updateScheduler != null)
                _updateService = new UpdateService<SetupKey, SetupVersion>(environment, updateScheduler, _updateServiceInterval);
        }

        protected override string DefaultConfigFile => "repositories_setup.json";

        protected override string CustomConfigFile => "repositories_setup.custom.json";

        /// <summary>
        /// The embedded bytes are the content written to DefaultConfigFile.
        /// </summary>
        protected override byte[] DefaultConfig { get; set; } = Resources.repositories_setup;

        public override Exception? LastError { get; set; }

        /// <summary>
        /// Saves the setup as "&lt;key&gt;&lt;version&gt;.exe" (e.g. "ELREVIA 64 3.5.19.60.exe") in
        /// targetDir, else in a new temporary folder; null when the repository has no such setup.
        /// </summary>
        public async Task<string> GetSetup(ISetupRepository repository, ArtifactId<SetupKey, SetupVersion> setup, IRepositoryProgress progress = null, CancellationToken cancellationToken = default, string targetDir = null)
        {
            // A missing argument is treated like a missing setup, so callers check only for null.
            if (repository == null || setup == null)
                return null;

            // Declared outside the try so the using block below can dispose it once the catch has
            // handled a missing artifact.
            RepositoryContentDownload download;
            try
            {
                progress?.Report(ProgressStage.Download);
                download = await repository.GetContentAsync(setup.Key, setup.Version, null, progress, cancellationToken);
            }
            catch (RepositoryNoSuchArtifactException e)
            {
                // Only a missing artifact becomes null; any other failure, including cancellation,
                // reaches the caller.
                _logger.LogWarning(e, "Setup {setup} not found in {repository}", setup, repository.Name);
                return null;
            }

            // Disposing the download releases its content only after the file has been written.
            using (download)
            {
                progress?.Report(ProgressStage.Copy);
                // A random subfolder keeps two downloads of the same setup from overwriting each
                // other; a given targetDir is used as is and may already hold a file of that name,
                // which FileMode.Create replaces.
                var folder = targetDir ?? Path.Combine(IOUtils.TempDirectory, "Setups", Path.GetRandomFileName());
                Directory.CreateDirectory(folder);
                // Key and version strings are joined without a separator, and MakeValidFileName
                // turns the result into a legal file name before it is combined with the folder.
                var file = Path.Combine(folder, IOUtils.MakeValidFileName($"{setup.GetKeyString()}{setup.GetVersionString()}.exe"));
                download.Read(stream =>
                {
                    using var target = FileStream.New(file, FileMode.Create, FileAccess.Write);
                    stream.CopyTo(target);
                    return file;
                });
                // The setup is started as a program, also where files are not executable by default.
                if (!OperatingSystem.IsWindows())
                    System.IO.File.SetUnixFileMode(file, System.IO.File.GetUnixFileMode(file) | UnixFileMode.UserExecute);
                // Reset only on success; if copying throws, the last stage reported stays Copy.
                progress?.Report(ProgressStage.None);
                return file;
            }
        }

        /// <summary>
        /// Null when the channel is unknown or its browse data cannot be read.
        /// </summary>
        public async Task<List<ArtifactBrowseDataCollectionWithSameKey<SetupKey, SetupVersion, ArtifactBrowseData<SetupKey, SetupVersion>>>> GetBrowseDataAsync(string channel, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default)
        {
            // The tuple's second value is not needed; a null download covers an unknown channel
            // and unreadable browse data alike.
            var (download, _) = await GetCurrentBrowseDataAsync(this[channel], progress, cancellationToken);
            return download == null ? null : SetupHandler.Bare.GetBrowseData(download);
        }

        public async Task<bool> SetupExists(ISetupRepository repository, ArtifactId<SetupKey, SetupVersion> setup)
        {
            if (repository == null || setup == null)
                return false;

            // EnumerateVersions is an observable, so Any completes with true at the first match
            // and the await yields the bool; matching uses the setup version comparer, not string
            // equality.
            return await repository.EnumerateVersions(setup.Key)
                .Any(id => SetupHandler.Bare.VersionComparer.Compare(id.Version, setup.Version) == 0);
        }

        protected override RepositoryBuilderBase<SetupKey, SetupVersion, ISetupRepository> GetRepositoryBuilder(IConfiguration configuration)
        {
            return new SetupRepositoryBuilder(configuration, _environment);
        }

        protected override ISetupRepository CreateEmptyRepository(IEnvironment environment)
        {
            return new EmptySetupRepository(environment);
        }

        /// <summary>
        /// Each channel is searched in a local index of all repositories (in memory, crawled on the
        /// first search and on the update schedule).
        /// </summary>
        protected override Task InitializeSearchServices(IDictionary<string, ISearchService<SetupKey, SetupVersion, SetupSearchCriteria>> searchServices)
        {
            // An in-memory SQLite database is discarded when its connection closes, so the
            // connection is kept open in a field rather than left to Entity Framework.
            _database = new SqliteConnection("Data Source=:memory:");
            _database.Open();
            // One crawler indexes the repositories of every channel.
            var crawler = new LocalSetupSearchCrawler(new Repositories(_repositories.Values), Options.Create(new LocalSearchCrawlerOptions()),
                new SetupSearchDbContextProvider(new DbContextOptionsBuilder().UseSqlite(_database).Options), _environment, _updateScheduler);
            // A channel with an empty name gets no search service.
            foreach (var channel in _repositories.Keys.Where(channel => channel.Length > 0))
            {
                // Searches wait until the first crawl has built the index.
                searchServices[channel] = new LocalSetupSearchService(channel, crawler) { WaitForInitialization = true };
            }

            return Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken);
            // Disposed after the base has stopped, so the search services are stopped before their
            // database goes away.
            _database?.Dispose();
            _database = null;
        }

        /// <summary>
        /// Adapts the repositories to ISetupRepositoryCollection; List copies them when
        /// constructed, so the crawler sees the channels present at that moment.
        /// </summary>
        private sealed class Repositories(IEnumerable<ISetupRepository> repositories) : List<ISetupRepository>(repositories), ISetupRepositoryCollection
        {
        }
    }
}
