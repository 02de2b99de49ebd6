/*
 * Implements a setup repository that holds no artifacts, so code expecting an ISetupRepository can
 * run with no source behind it. Enumerations finish at once with no items. Metadata and content
 * requests throw RepositoryNoSuchArtifactException, and browse data throws RepositoryException.
 * The only state is the environment passed to the constructor and the SetupHandler built from it,
 * which two properties expose. It reports itself initialized and public, and it holds nothing that
 * needs releasing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Storage;

namespace ELREVIA.Installer.Services
{
    internal sealed class EmptySetupRepository : ISetupRepository
    {
        public string Name => "";
        public IEnvironment Environment { get; }
        public SetupHandler SetupHandler { get; }
        /// <summary>
        /// Returns the same SetupHandler instance, so both properties share one handler tied to
        /// Environment.
        /// </summary>
        public IArtifactHandler<SetupKey, SetupVersion> ArtifactHandler => SetupHandler;
        public bool IsPublic => true;

        public EmptySetupRepository(IEnvironment environment)
        {
            Environment = environment;
            // The handler is built once here from the stored environment and is never replaced,
            // because the property has no setter.
            SetupHandler = new SetupHandler(Environment);
        }

        public IObservable<SetupKey> EnumerateKeys()
        {
            // Observable.Empty completes without emitting, so subscribers get an empty key list
            // and no error.
            return Observable.Empty<SetupKey>();
        }
        public IObservable<ArtifactId<SetupKey, SetupVersion>> EnumerateVersions(SetupKey key)
        {
            return Observable.Empty<ArtifactId<SetupKey, SetupVersion>>();
        }
        /// <summary>
        /// These methods are not async, so the exception is thrown as soon as the method is called
        /// and is not stored in a returned Task.
        /// </summary>
        public Task<RepositoryMetadataDownload> GetMetadataAsync(SetupKey key, SetupVersion version, string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            throw new RepositoryNoSuchArtifactException(Properties.Resources.NoSuchArtifact);
        }
        public Task<RepositoryContentDownload> GetContentAsync(SetupKey key, SetupVersion version, string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            throw new RepositoryNoSuchArtifactException(Properties.Resources.NoSuchArtifact);
        }
        public Task<RepositoryBrowseDataDownload> GetBrowseDataAsync(string etag = null, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default, bool allowRedirection = false)
        {
            // Browsing fails with a RepositoryException that wraps a NotSupportedException, which
            // keeps it distinct from the missing-artifact case above.
            throw new RepositoryException("Not supported", new NotSupportedException());
        }
        public IEnumerable<IStorage> GetAssociatedStorages()
        {
            return Enumerable.Empty<IStorage>();
        }
        public IEnumerable<IRepository<SetupKey, SetupVersion>> GetAssociatedRepositories()
        {
            return Enumerable.Empty<IRepository<SetupKey, SetupVersion>>();
        }
        public ValueTask DisposeAsync()
        {
            return new ValueTask();
        }
        /// <summary>
        /// Returns true whatever waitingFor and combined are, so callers waiting on initialization
        /// never block on this repository.
        /// </summary>
        public bool IsInitialized(ICollection<IRepository<SetupKey, SetupVersion>> waitingFor = null, bool combined = true)
        {
            return true;
        }
    }
}
