/*
 * Repository with no content: it has the empty name, lists no keys, versions, storages or linked
 * repositories, and always reports itself initialized. Metadata and content requests throw a
 * no-such-artifact exception, while browse data throws a RepositoryException wrapping
 * NotSupportedException. Its empty Name matches the "" key under which the provider stores the
 * repository returned by CreateEmptyRepository.
 */
using ELREVIA.Installer.Properties;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Versioning;
using Deployment.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// An empty package repository.
    /// </summary>
    internal sealed class EmptyPackageRepository : IPackageRepository
    {
        public string Name => "";

        public IEnvironment Environment { get; }

        public PackageHandler PackageHandler { get; }

        /// <summary>
        /// Returns the same PackageHandler instance built in the constructor.
        /// </summary>
        public IArtifactHandler<PackageKey, SemanticVersion> ArtifactHandler => PackageHandler;
        public bool IsPublic => true;

        public EmptyPackageRepository(IEnvironment environment)
        {
            Environment = environment;
            PackageHandler = new PackageHandler(Environment);
        }

        public IObservable<PackageKey> EnumerateKeys()
        {
            return Observable.Empty<PackageKey>();
        }

        public IObservable<ArtifactId<PackageKey, SemanticVersion>> EnumerateVersions(PackageKey key)
        {
            return Observable.Empty<ArtifactId<PackageKey, SemanticVersion>>();
        }

        public Task<RepositoryMetadataDownload> GetMetadataAsync(PackageKey key, SemanticVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            // Throws right away instead of returning a faulted task, so the exception surfaces at
            // the call itself.
            throw new RepositoryNoSuchArtifactException(Resources.NoSuchArtifact);
        }

        public Task<RepositoryContentDownload> GetContentAsync(PackageKey key, SemanticVersion version, string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            throw new RepositoryNoSuchArtifactException(Resources.NoSuchArtifact);
        }

        public Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string? etag = null, IProgress<RepositoryProgressInfo>? progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            // In GetCurrentBrowseDataAsync this is caught, logged, stored in LastError and turned
            // into a null result.
            throw new RepositoryException("Not supported", new NotSupportedException()) ;
        }

        public IEnumerable<IStorage> GetAssociatedStorages()
        {
            return Enumerable.Empty<IStorage>();
        }

        public IEnumerable<IRepository<PackageKey, SemanticVersion>> GetAssociatedRepositories()
        {
            return Enumerable.Empty<IRepository<PackageKey, SemanticVersion>>();
        }

        public ValueTask DisposeAsync()
        {
            // Nothing is held, so an already completed ValueTask is returned.
            return default;
        }

        public bool IsInitialized(ICollection<IRepository<PackageKey, SemanticVersion>>? waitingFor = null, bool combined = true)
        {
            // Ignores both arguments and returns true, so callers waiting on this repository's
            // initialization never wait.
            return true;
        }
    }
}
