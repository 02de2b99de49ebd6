/*
 * Gives channel package repositories through its base class and adds package operations on them.
 * These cover add-on metadata, downloads to files, browse data, dependency resolution and
 * compatible updates. GetAddOn and GetPackage report a missing artifact as null or "" instead of
 * throwing. ResolveAllDependenciesAsync and ResolveDependencies share ResolveReferencesAsync,
 * which walks references breadth first. It records each resolved key in a known-keys dictionary so
 * that no key is resolved twice. Each named channel gets a ManifestSearchService, which answers
 * searches by reading package manifests one by one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ELREVIA.Installer.Models;
using ELREVIA.Installer.Properties;
using Deployment.Common;
using Deployment.Repository;
using Deployment.Repository.Package;
using Deployment.Repository.Package.Metadata;
using Deployment.Repository.Versioning;
using Deployment.Search;
using Deployment.Search.Package.SearchCriteria;
using Deployment.UpdateScheduler;
using Deployment.UpdateScheduler.Services.UpdateScheduler;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ELREVIA.Installer.Services
{
    /// <summary>
    /// The package repositories of the channels named in "repositories_package.json" (written from
    /// the embedded default) and "repositories_package.custom.json" in the content root; a custom
    /// channel replaces a default one of the same name.
    /// </summary>
    public sealed class PackageRepositoryProvider : AbstractRepositoryProvider<IPackageRepository, PackageKey, SemanticVersion, PackageSearchCriteria>, IPackageRepositoryProvider
    {
        public PackageRepositoryProvider(IHostEnvironment host, ILogger<PackageRepositoryProvider> logger, IEnvironment environment, IUpdateScheduler updateScheduler = null)
            : base(host, logger, environment)
        {
            // The update service is created only when a scheduler is passed in.
            if (updateScheduler != null)
                _updateService = new UpdateService<PackageKey, SemanticVersion>(environment, updateScheduler, _updateServiceInterval);
        }

        protected override string DefaultConfigFile => "repositories_package.json";

        protected override string CustomConfigFile => "repositories_package.custom.json";

        /// <summary>
        /// The fallback configuration comes from the embedded resources.
        /// </summary>
        protected override byte[] DefaultConfig { get; set; } = Resources.repositories_package;

        public override Exception? LastError { get; set; }

        /// <summary>
        /// Null when the repository has no such package.
        /// </summary>
        public async Task<AddOn> GetAddOn(IPackageRepository repository, PackageKey key, SemanticVersion version, IRepositoryProgress progress = null, CancellationToken cancellationToken = default)
        {
            // Null arguments return null before any repository call.
            if (repository == null || key == null || version == null)
                return null;

            try
            {
                // The metadata is disposed when the method leaves this scope, after all four
                // handler reads.
                using var metadata = await repository.GetMetadataAsync(key, version, null, progress, cancellationToken);
                var handler = PackageHandler.Bare;
                return new AddOn(handler.GetPackageManifest(metadata))
                {
                    Is64BitCompatible = handler.Is64BitCompatible(metadata),
                    Tags = handler.GetTags(metadata),
                    LanguageModelVersion = handler.GetLanguageModelVersion(metadata)
                };
            }
            catch (RepositoryNoSuchArtifactException)
            {
                return null;
            }
        }

        public Task<string> GetPackage(IPackageRepository repository, ArtifactId<PackageKey, SemanticVersion> packageId, IRepositoryProgress progress = null, CancellationToken cancellationToken = default, string targetFolder = null)
        {
            // This overload always downloads again, even when the file already exists.
            return GetPackage(repository, packageId, progress, cancellationToken, true, targetFolder);
        }

        /// <summary>
        /// Saves the package as "&lt;id&gt;_&lt;version&gt;.package" in targetFolder, else in the
        /// temporary package folder; "" when the repository has no such package.
        /// </summary>
        public async Task<string> GetPackage(IPackageRepository repository, ArtifactId<PackageKey, SemanticVersion> packageId, IRepositoryProgress progress, CancellationToken cancellationToken, bool overwrite, string targetFolder = null)
        {
            if (repository == null || packageId == null)
                return "";

            var folder = targetFolder ?? Path.Combine(IOUtils.TempDirectory, "Packages");
            // The file name depends only on the key's HashId and the version, so the same package
            // always maps to the same path. The early return below relies on that.
            var file = Path.Combine(folder, IOUtils.MakeValidFileName($"{packageId.Key.HashId()}_{packageId.Version}.package"));
            // When overwrite is false and the file exists, it is reused without contacting the
            // repository.
            if (!overwrite && File.Exists(file))
                return file;

            RepositoryContentDownload download;
            try
            {
                progress?.Report(ProgressStage.Download);
                download = await repository.GetContentAsync(packageId.Key, packageId.Version, null, progress, cancellationToken);
            }
            catch (RepositoryNoSuchArtifactException)
            {
                // A missing artifact gives "". Other errors propagate, and no folder or file has
                // been created yet.
                return "";
            }

            using (download)
            {
                progress?.Report(ProgressStage.Copy);
                // The folder is created only after the download has started.
                Directory.CreateDirectory(folder);
                download.Read(stream =>
                {
                    // FileMode.Create truncates an existing file, so a rewritten package never
                    // keeps bytes from an older, longer copy.
                    using var target = FileStream.New(file, FileMode.Create, FileAccess.Write);
                    stream.CopyTo(target);
                    return file;
                });
                progress?.Report(ProgressStage.None);
                return file;
            }
        }

        /// <summary>
        /// Null when the channel is unknown or its browse data cannot be read.
        /// </summary>
        public async Task<List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>>> GetBrowseDataAsync(string channel, IProgress<RepositoryProgressInfo> progress = null, CancellationToken cancellationToken = default)
        {
            // The channel name is looked up through the base indexer, and the second tuple element
            // is ignored.
            var (download, _) = await GetCurrentBrowseDataAsync(this[channel], progress, cancellationToken);
            return download == null ? null : PackageHandler.Bare.GetBrowseData(download);
        }

        public async Task<IEnumerable<AddOn>> GetAllAddOns(IPackageRepository repository, IRepositoryProgress progress, CancellationToken cancellationToken)
        {
            var (download, _) = await GetCurrentBrowseDataAsync(repository, progress, cancellationToken);
            // All versions of every key are flattened, so a package with three versions gives
            // three AddOns.
            return download == null
                ? []
                : PackageHandler.Bare.GetBrowseData(download).SelectMany(entry => entry.Collection).Select(data => new AddOn(data)).ToList();
        }

        /// <summary>
        /// Adds the references of the packages, recursively, as dependencies: each in the newest
        /// version its reference allows. Packages in exclude (e.g. the installed ones) or already in
        /// the list are not added; a required reference the repository cannot serve is added as
        /// missing. Returns false when cancelled.
        /// </summary>
        public async Task<bool> ResolveAllDependenciesAsync(IPackageRepository repository, ILocalPackageHandler packageHandler,
            IList<PackageInfo> packages, IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>> exclude,
            IRepositoryProgress progress = null, CancellationToken cancellationToken = default, bool hideInUI = false)
        {
            try
            {
                // Exclude is copied, so the caller's dictionary is left untouched. The packages
                // already in the list are added to the copy so that they are not added again.
                var known = new Dictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>>(exclude ?? new Dictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>>());
                known.UpdateDictionary(packages);
                // The ToList snapshot keeps the dependencies appended in this loop from becoming
                // roots. All resolution finishes before the loop body runs.
                foreach (var (reference, addOn) in await ResolveReferencesAsync(repository, packages.ToList(), packageHandler, known, progress, cancellationToken))
                {
                    // An optional reference that found no version is dropped, not listed as
                    // missing.
                    if (addOn == null && reference.Optional)
                        continue;

                    // A missing required reference is listed at its minimum version, or 0.0.0 when
                    // it has none.
                    var info = addOn != null
                        ? new PackageInfo(addOn)
                        : new PackageInfo(reference.Key, reference.MinimumVersion ?? new SemanticVersion("0.0.0"), null);
                    info.HideInUI = hideInUI;
                    info.Status.IsDependency = true;
                    // The "|=" keeps an optional flag that the add-on's own status already set.
                    info.Status.IsOptional |= reference.Optional;
                    info.Status.Availability = addOn != null ? PackageAvailability.Downloadable : PackageAvailability.Missing;
                    packages.Add(info);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation can only come from the awaited resolution, before any package is
                // added, so packages are unchanged when false is returned. Other exceptions
                // propagate.
                return false;
            }
        }

        /// <summary>
        /// The dependencies of the package, recursively; a reference the repository cannot serve
        /// gives an add-on without name. Each dependency is added to exclude, and packages already in
        /// it are skipped.
        /// </summary>
        public async IAsyncEnumerable<AddOn> ResolveDependencies(IPackageRepository repository, ArtifactId<PackageKey, SemanticVersion> packageId,
            ILocalPackageHandler localPackageHandler, IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>> exclude,
            IRepositoryProgress progress, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Unlike ResolveAllDependenciesAsync, this method does not copy exclude, so the
            // caller's dictionary gains every resolved key.
            exclude ??= new Dictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>>();
            // The whole graph is resolved before the first item is yielded.
            foreach (var (reference, addOn) in await ResolveReferencesAsync(repository, [packageId], localPackageHandler, exclude, progress, cancellationToken))
            {
                // Unresolved references are yielded too, optional ones included, as empty add-ons
                // at their minimum version.
                yield return addOn ?? AddOn.CreateEmpty(reference.Key, reference.MinimumVersion);
            }
        }

        /// <summary>
        /// The newer versions of the package with the same major version that the update mode
        /// allows, judged by their tags and language model version in the browse data.
        /// </summary>
        public async Task<List<SemanticVersion>> FindNewestCompatibleUpdates(IPackageRepository packageRepository,
            ArtifactId<PackageKey, SemanticVersion> package, UpdateMode.Mode updateMode,
            List<ArtifactBrowseDataCollectionWithSameKey<PackageKey, SemanticVersion, PackageBrowseData>> browseData = null)
        {
            // Browse data is fetched by repository name only when the caller passed none. A null
            // repository with no data gives an empty list.
            browseData ??= packageRepository == null ? null : await GetBrowseDataAsync(packageRepository.Name);
            var versions = browseData?.FirstOrDefault(entry => entry.Key.PackageKeyEquals(package.Key))?.Collection ?? [];
            // When the installed version is not in the browse data, a null language model version
            // goes into the code-change check.
            var installed = versions.FirstOrDefault(data => data.Version.PackageVersionEquals(package.Version));

            // For example, with 2.1.0 installed, 2.3.0 qualifies, while 3.0.0 and 2.0.5 do not.
            // The result keeps the browse-data order and is not sorted.
            return versions
                .Where(data => data.Version.Major == package.Version.Major && data.Version > package.Version)
                .Where(data => UpdateMode.CheckAddOnWithUpdateMode(updateMode, UpdateMode.IsSecurity(data.Tags),
                    UpdateMode.IsCodeChanging(installed?.LanguageModelVersion, data.LanguageModelVersion)))
                .Select(data => data.Version)
                .ToList();
        }

        protected override RepositoryBuilderBase<PackageKey, SemanticVersion, IPackageRepository> GetRepositoryBuilder(IConfiguration configuration)
        {
            return new PackageRepositoryBuilder(configuration, _environment);
        }

        protected override IPackageRepository CreateEmptyRepository(IEnvironment environment)
        {
            return new EmptyPackageRepository(environment);
        }

        /// <summary>
        /// Each channel is searched by reading the manifests in its repository.
        /// </summary>
        protected override Task InitializeSearchServices(IDictionary<string, ISearchService<PackageKey, SemanticVersion, PackageSearchCriteria>> searchServices)
        {
            // Channels with an empty name get no search service. An existing entry for a channel
            // is replaced.
            foreach (var (channel, repository) in _repositories.Where(entry => entry.Key.Length > 0))
            {
                searchServices[channel] = new ManifestSearchService(repository);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Walks the references breadth first. Each referenced key is resolved once, to the newest
        /// version in its reference's range (null when there is none), and recorded in known.
        /// </summary>
        private async Task<List<(PackageReference Reference, AddOn AddOn)>> ResolveReferencesAsync(IPackageRepository repository,
            IEnumerable<ArtifactId<PackageKey, SemanticVersion>> roots, ILocalPackageHandler localPackageHandler,
            IDictionary<PackageKey, ArtifactId<PackageKey, SemanticVersion>> known, IRepositoryProgress progress, CancellationToken cancellationToken)
        {
            var result = new List<(PackageReference, AddOn)>();
            // Only the roots start the queue, and they are not put into known here.
            // ResolveAllDependenciesAsync does add them beforehand.
            var queue = new Queue<ArtifactId<PackageKey, SemanticVersion>>(roots);
            while (queue.TryDequeue(out var id))
            {
                // Cancellation is checked once per dequeued package.
                cancellationToken.ThrowIfCancellationRequested();
                // References are taken from a PackageInfo's status first, then the local manifest,
                // and the repository metadata only last.
                var references = (id as PackageInfo)?.Status.References
                    ?? localPackageHandler?.GetLocalPackageManifest(id)?.References
                    ?? (await GetAddOn(repository, id.Key, id.Version, progress, cancellationToken))?.References;

                foreach (var reference in references ?? [])
                {
                    // This skip covers the excluded keys, keys resolved earlier and a key
                    // referenced by several packages, so cycles end.
                    if (known.ContainsKey(reference.Key))
                        continue;

                    // The newest version comes from the package handler's comparer, starting from
                    // null, so a reference with no version in its range, or no repository, gives
                    // null.
                    var newest = repository == null ? null : await repository.EnumerateVersions(reference.Key)
                        .Where(candidate => candidate.Version.MatchesRange(reference))
                        .Aggregate((ArtifactId<PackageKey, SemanticVersion>)null, (max, candidate) =>
                            max == null || PackageHandler.Bare.VersionComparer.Compare(candidate.Version, max.Version) > 0 ? candidate : max);
                    var addOn = newest == null ? null : await GetAddOn(repository, newest.Key, newest.Version, progress, cancellationToken);

                    // An unresolved key is still recorded at its minimum version, so a later
                    // reference to it is not looked up again.
                    known[reference.Key] = addOn?.Package ?? new ArtifactId<PackageKey, SemanticVersion>(reference.Key, reference.MinimumVersion);
                    result.Add((reference, addOn));
                    // Only resolved add-ons are queued, so their references are walked in a later
                    // round.
                    if (addOn != null)
                        queue.Enqueue(addOn.Package);
                }
            }

            return result;
        }
    
        /// <summary>
        /// Finds the packages whose manifest matches one of the criteria, newest first per key.
        /// </summary>
        private sealed class ManifestSearchService(IPackageRepository repository) : ISearchService<PackageKey, SemanticVersion, PackageSearchCriteria>
        {
            public bool WaitForInitialization { get; set; }

            /// <summary>
            /// It reports itself initialized, since it keeps no index to build.
            /// </summary>
            public bool? IsSearchDatabaseInitialized => true;

            /// <summary>
            /// Versions are taken in reverse of EnumerateVersions for each key. Concat fetches the
            /// metadata one version at a time, in that order, and non-matching versions turn into
            /// null and are filtered out.
            /// </summary>
            public IObservable<ArtifactId<PackageKey, SemanticVersion>> Search(params PackageSearchCriteria[] searchCriteria) =>
                repository.EnumerateKeys()
                    .SelectMany(key => repository.EnumerateVersions(key).ToList().SelectMany(ids => ids.AsEnumerable().Reverse()))
                    .Select(id => Observable.FromAsync(async cancellationToken =>
                    {
                        using var metadata = await repository.GetMetadataAsync(id.Key, id.Version, null, null, cancellationToken);
                        var manifest = PackageHandler.Bare.GetPackageManifest(metadata);
                        var xml = PackageHandler.Bare.GetPackageManifestXml(metadata);
                        // A version matches when any single criterion accepts its manifest or
                        // manifest XML.
                        return searchCriteria.Any(criteria => criteria.IsMatch(manifest, xml)) ? id : null;
                    }))
                    .Concat()
                    .Where(id => id != null);
        }
    }
}
