/*
 * Base for a hosted service that keeps named repositories (channels), their search services and
 * the latest browse-data download of each repository in memory. StartAsync first registers an
 * empty repository under the empty name. It then writes the default configuration bytes to disk
 * when the file is missing or differs, and builds repositories from that file and then from an
 * optional custom file whose entries replace same-named ones. Last, it fills the search-service
 * map through the injected factory or the derived class. Search, ObserveUpdates and ForceCheckNow
 * read these maps and the optional update service, returning an empty sequence or doing nothing
 * when inputs or the service are absent; StopAsync disposes everything it holds.
 */
using ELREVIA.Installer.Properties;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Versioning;
using Deployment.Search;
using Deployment.Storage;
using Deployment.Storage.FileSystem;
using Deployment.Storage.InMemory;
using Deployment.Storage.S3;
using Deployment.Storage.ZipArchive;
using Deployment.UpdateScheduler;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
    public abstract class AbstractRepositoryProvider<TRepository, TKey, TVersion, TSearchCriteria> : IRepositoryProvider<TRepository, TKey, TVersion, TSearchCriteria>, IHostedService
        where TRepository : class, IRepository<TKey, TVersion>
        where TSearchCriteria : ISearchCriteria<TKey, TVersion>
    {
        /// <summary>
        /// Dictionary mapping repository name to repository instance.
        /// </summary>
        protected readonly ConcurrentDictionary<string, TRepository> _repositories = new();
        /// <summary>
        /// Keyed by channel name like _repositories but a plain Dictionary; it is filled at the end
        /// of StartAsync, emptied by RemoveChannel per channel and cleared in StopAsync.
        /// </summary>
        protected readonly Dictionary<string, ISearchService<TKey, TVersion, TSearchCriteria>> _searchServices = new();
        private readonly IHostEnvironment _host;
        protected readonly IEnvironment _environment;
        protected readonly ILogger _logger;
        protected readonly TimeSpan _updateServiceInterval = TimeSpan.FromHours(24);
        protected readonly int _localSearchUpdateIntervalInMinutes = 30;
        /// <summary>
        /// When set, StartAsync hands it the _searchServices map to fill instead of calling
        /// InitializeSearchServices.
        /// </summary>
        protected readonly Func<IDictionary<string, ISearchService<TKey, TVersion, TSearchCriteria>>, Task>? _searchServiceFactory;
        /// <summary>
        /// Stays null unless a derived class assigns it; while null, ObserveUpdates returns an
        /// empty sequence and ForceCheckNow does nothing. StopAsync disposes it and resets it to
        /// null.
        /// </summary>
        protected IUpdateService<TKey, TVersion>? _updateService;

        /// <summary>
        /// Holds, per repository name, the last browse download so its ETag can be sent on the next
        /// request; this class owns each entry and disposes it when it is replaced, fails or at
        /// stop.
        /// </summary>
        private readonly ConcurrentDictionary<string, RepositoryBrowseDataDownload> _browseDataDownloads = new();

        /// <summary>
        /// All file access in this class goes through the environment's file-system abstraction
        /// rather than System.IO directly.
        /// </summary>
        protected IDirectory Directory => _environment.FileSystem.Directory;
        protected IFile File => _environment.FileSystem.File;
        protected IPath Path => _environment.FileSystem.Path;
        protected IFileStreamFactory FileStream => _environment.FileSystem.FileStream;

        protected abstract string DefaultConfigFile { get; }
        protected abstract string CustomConfigFile { get; }
        /// <summary>
        /// Compared byte for byte with the default file on disk and written over it when they
        /// differ.
        /// </summary>
        protected abstract byte[] DefaultConfig { get; set; }
        public abstract Exception? LastError { get; set; }

        protected AbstractRepositoryProvider(IHostEnvironment host,
                                ILogger logger,
                                IEnvironment environment,
                                Func<IDictionary<string, ISearchService<TKey, TVersion, TSearchCriteria>>, Task>? searchServiceFactory = null)
        {
            _host = host;
            _environment = environment;
            _logger = logger;
            _searchServiceFactory = searchServiceFactory;
        }

        public IObservable<ArtifactId<TKey, TVersion>> Search(string channel, params TSearchCriteria[] searchCriteria)
        {
            // A null or empty channel, no criteria, or no registered search service yields an
            // empty sequence, so the "" channel is never searched here.
            if (string.IsNullOrEmpty(channel) || searchCriteria == null || searchCriteria.Length == 0 || _searchServices.Count == 0)
                return Observable.Empty<ArtifactId<TKey, TVersion>>();

            // An unknown channel or a null map entry also yields an empty sequence rather than
            // throwing.
            if (_searchServices.TryGetValue(channel, out var entry) && entry != null)
            {
                return entry.Search(searchCriteria);
            }

            return Observable.Empty<ArtifactId<TKey, TVersion>>();
        }

        public IObservable<ArtifactId<TKey, TVersion>> ObserveUpdates(TRepository repository, params ArtifactId<TKey, TVersion>[] artifacts)
        {
            // Read once into a local so the null check and the later calls use the same instance
            // even if StopAsync clears the field in between.
            var updateService = _updateService;

            if (updateService == null || repository == null || artifacts == null || artifacts.Length == 0)
                return Observable.Empty<ArtifactId<TKey, TVersion>>();

            // The given artifacts form the baseline, so the returned sequence reports updates
            // relative to exactly those artifact ids.
            var baseline = updateService.CreateUpdateBaseline(repository);

            foreach (var artifact in artifacts)
                baseline.Add(artifact);

            return updateService.ObserveUpdates(repository, baseline);
        }

        public void ForceCheckNow(TRepository repository)
        {
            if (repository != null)
            {
                _updateService?.ForceCheckNow(repository);
            }
        }

        /// <summary>
        /// A null channel is looked up as "", returning the empty repository when StartAsync has
        /// registered it; a missing channel returns null.
        /// </summary>
        public TRepository this[string channel] => _repositories.ContainsKey(channel ?? "") ? _repositories[channel ?? ""] : default;

        public IEnumerable<string> GetChannels()
        {
            return _repositories.Keys;
        }

        /// <summary>
        /// Drops the channel's search service and repository, then disposes the repository
        /// synchronously, ignoring any error; returns false for a null or unknown channel.
        /// </summary>
        public bool RemoveChannel(string channel)
        {
            if (channel != null && _repositories.TryGetValue(channel, out var repository))
            {
                _searchServices.Remove(channel);
                _repositories.Remove(channel, out _);
                try
                {
                    repository.DisposeAsync().GetAwaiter().GetResult();
                }
                catch { }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the current RepositoryBrowseDataDownload for the repository.
        /// If the repository has never been browsed, then a new RepositoryBrowseDataDownload is created and stored as the current one.
        /// If the repository has been downloaded and there is no newer data, then the existing RepositoryBrowseDataDownload is returned.
        /// If the repository has been downloaded and there is newer data, then the new RepositoryBrowseDataDownload is returned and the previous one is disposed.
        /// If getting the browse data fails, then it returns null.
        /// </summary>
        /// <param name="repository">The repository to get the browse data for.</param>
        /// <param name="progress">The progress reporter.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns> the current RepositoryBrowseDataDownload and a flag indicating whether the current RepositoryBrowseDataDownload has been updated </returns>
        protected async Task<(RepositoryBrowseDataDownload? BrowseDataDownload, bool IsNew)> GetCurrentBrowseDataAsync(TRepository repository, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default)
        {
            // Example: the cached download's ETag goes to the repository; if it hands back the
            // same instance or null, the cached one is returned with IsNew false, otherwise the
            // new one replaces and disposes the old.
            if (repository?.Name == null)
                return (null, false);

            _browseDataDownloads.TryGetValue(repository.Name, out var existingDownload);

            try
            {
                var newDownload = await repository.GetBrowseDataAsync(existingDownload?.ETag, progress, cancellationToken);
                if (newDownload != null && newDownload != existingDownload)
                {
                    _browseDataDownloads[repository.Name] = newDownload;
                    existingDownload?.Dispose();
                    return (newDownload, true);
                }

                return (existingDownload, false);
            }
            catch (Exception e)
            {
                // On failure the cached entry is removed and disposed, so the next call asks
                // without an ETag; LastError keeps the exception for callers.
                _logger.LogError(e, "Failed to get browse data for channel " + repository.Name);
                LastError = e;
                _browseDataDownloads.Remove(repository.Name, out _);
                existingDownload?.Dispose();
                return (null, false);
            }
        }

        public virtual async Task StartAsync(CancellationToken cancellationToken)
        {
            // create an empty repository to match an empty search service
            _repositories[""] = CreateEmptyRepository(_environment);

            // Tracks the file being processed so the error log names the default or the custom
            // file, whichever failed.
            string configFile = null;

            try
            {
                configFile = await InitDefaultConfigurationAsync();

                foreach (var repository in await BuildRepositoriesAsync(configFile).ConfigureAwait(false))
                {
                    _repositories[repository.Name] = repository;
                }

                // Read after the default file, so a repository with the same name here overwrites
                // the default one.
                configFile = Path.Combine(_host.ContentRootPath, CustomConfigFile);

                if (File.Exists(configFile))
                {
                    foreach (var repository in await BuildRepositoriesAsync(configFile).ConfigureAwait(false))
                    {
                        _repositories[repository.Name] = repository;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error in the default file also skips the custom file, yet search services are
                // still initialized below.
                _logger.LogError(ex, "Failed to build repository '" + configFile + "'");
            }

            // if the search service is null, the derived class is responsible for initializing the search services
            if (_searchServiceFactory != null)
            {
                // The factory or derived class receives the live map and adds entries keyed by
                // channel name.
                await _searchServiceFactory(_searchServices).ConfigureAwait(false);
            }
            else
            {
                await InitializeSearchServices(_searchServices).ConfigureAwait(false);
            }
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var kvp in _repositories)
            {
                // Removing while enumerating is allowed on a ConcurrentDictionary; the empty ""
                // repository is disposed here too, and disposal errors are ignored so every
                // repository is visited.
                _repositories.Remove(kvp.Key, out _);
                if (kvp.Value == null)
                    continue;
                try
                {
                    await kvp.Value.DisposeAsync().ConfigureAwait(false);
                }
                catch { }
            }

            foreach (var kvp in _browseDataDownloads)
            {
                _browseDataDownloads.Remove(kvp.Key, out _);
                kvp.Value?.Dispose();
            }

            // do not wait for the cancellationToken / default repository to be disposed
            // otherwise, the process may stuck when stopping the AspNetCore server

            _searchServices.Clear();

            // Disposed last and cleared so later ObserveUpdates and ForceCheckNow calls see no
            // service.
            _updateService?.Dispose();
            _updateService = null;
        }

        protected abstract RepositoryBuilderBase<TKey, TVersion, TRepository> GetRepositoryBuilder(IConfiguration configuration);

        protected abstract TRepository CreateEmptyRepository(IEnvironment environment);

        private async Task<ICollection<TRepository>> BuildRepositoriesAsync(string configurationFile)
        {
            // The stream is closed when this method returns, after the builder has built its
            // repositories.
            await using FileSystemStream jsonStream = FileStream.New(configurationFile, FileMode.Open, FileAccess.Read);

            var jsonConfigBuilder = new ConfigurationBuilder();
            jsonConfigBuilder.AddJsonStream(jsonStream);

            IConfiguration configuration = jsonConfigBuilder.Build();

            // The derived class chooses the builder from the parsed JSON configuration; the
            // storages registered below are available to it.
            RepositoryBuilderBase<TKey, TVersion, TRepository> repositoryBuilder = GetRepositoryBuilder(configuration);

            // configure builtin storages for json handler
            repositoryBuilder.ConfigureStorages(builder => ConfigureStorages(builder));

            return await repositoryBuilder.BuildAsync().ConfigureAwait(false);
        }

        protected abstract Task InitializeSearchServices(IDictionary<string, ISearchService<TKey, TVersion, TSearchCriteria>> searchServices);

        /// <summary>
        /// Registers file-system, zip-archive, in-memory and S3 storages so the configuration can
        /// refer to any of them.
        /// </summary>
        private void ConfigureStorages(StorageBuilder builder)
        {
            builder.UseFileSystem();
            builder.UseZipArchive();
            builder.UseInMemory();
            builder.UseS3();
        }

        private async Task<string> InitDefaultConfigurationAsync()
        {
            var configurationFile = Path.Combine(_host.ContentRootPath, DefaultConfigFile);
            var defaultConfig = DefaultConfig;

            // Example: no file on disk leaves this true and the file is written; an identical file
            // sets it false and is left untouched; a file differing by any byte is overwritten, so
            // edits to the default file do not survive a start.
            var isUpgradeRequired = true;

            if (File.Exists(configurationFile))
            {
                var config = await File.ReadAllBytesAsync(configurationFile);
                if (config.AsSpan().SequenceEqual(defaultConfig))
                {
                    isUpgradeRequired = false;
                }
            }

            if (isUpgradeRequired)
            {
                await File.WriteAllBytesAsync(configurationFile, defaultConfig);
            }

            return configurationFile;
        }
    }
}
