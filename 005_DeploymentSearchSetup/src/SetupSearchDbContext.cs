/*
 * EF Core context for the setup search index. PutRootEntity stores a crawled artifact as an SSetup
 * row, FindRootEntity locates it again by repository and all seven key and version fields,
 * CreateArtifactId rebuilds a SetupId from a row, and GetSearchEvaluators hands the base class one
 * filter per criterion, each bound to this same context.
 */
using Deployment.Repository;
using Deployment.Repository.Setup;
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.Internal.SearchEvaluator;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace Deployment.Search.Setup;

public class SetupSearchDbContext : SearchDbContextBase<SetupKey, SetupVersion, SetupSearchCriteria,
    SetupSearchPayload, SSetup>
{
  public DbSet<SSetup> Setups { get; set; }

  public SetupSearchDbContext(DbContextOptions options)
    : base(options)
  {
  }

  /// <summary>
  /// Exposes the Setups set as the base class's root query.
  /// </summary>
  protected override IQueryable<SSetup> RootEntities => Setups;

  /// <summary>
  /// Only key and version fields are copied back; repository name, ETag and lowercase columns are
  /// dropped.
  /// </summary>
  protected override ArtifactId<SetupKey, SetupVersion> CreateArtifactId(SSetup rootEntity)
  {
    return new SetupId(new SetupKey()
    {
      Product = rootEntity.Product,
      Bit = rootEntity.Bit,
      Generation = rootEntity.Generation,
    },
    new SetupVersion()
    {
      Patch = rootEntity.Patch,
      Hotfix = rootEntity.Hotfix,
      Build = rootEntity.Build,
      Annotation = rootEntity.Annotation,
    });
  }

  /// <summary>
  /// A new list is built on each call, and every evaluator queries this context's Setups set.
  /// </summary>
  protected override IEnumerable<ISearchEvaluator<SetupSearchCriteria, SSetup>> GetSearchEvaluators()
  {
    return new List<ISearchEvaluator<SetupSearchCriteria, SSetup>>
    {
      new ProductSearchEvaluator(this),
      new BitSearchEvaluator(this),
      new GenerationSearchEvaluator(this),
      new PatchSearchEvaluator(this),
      new HotfixSearchEvaluator(this),
      new BuildSearchEvaluator(this),
      new AnnotationSearchEvaluator(this),
    };
  }

  /// <summary>
  /// Uses exact equality on every field, so rows that differ only in annotation or build count as
  /// different artifacts.
  /// </summary>
  protected override SSetup FindRootEntity(string repositoryName, ArtifactId<SetupKey, SetupVersion> artifact)
  {
    return Setups
            .FirstOrDefault(s =>
                  s.RepositoryName == repositoryName
                  && s.Generation == artifact.Key.Generation
                  && s.Bit == artifact.Key.Bit
                  && s.Product == artifact.Key.Product
                  && s.Patch == artifact.Version.Patch
                  && s.Build == artifact.Version.Build
                  && s.Hotfix == artifact.Version.Hotfix
                  && s.Annotation == artifact.Version.Annotation);
  }

  protected override void PutRootEntity(string repositoryName, ArtifactId<SetupKey, SetupVersion> artifact, SetupSearchPayload payload)
  {
    // An existing row is deleted and saved first, then a fresh row is inserted, so re-crawling an
    // artifact replaces it instead of duplicating it.
    var entity = FindRootEntity(repositoryName, artifact);
    if (entity != null)
    {
      Remove(entity);
      SaveChanges();
    }

    // Lowercase copies are computed here for the evaluators; Id is left for the database to
    // assign.
    entity = new SSetup()
    {
      ETag = payload.ETag,
      ETagLower = payload.ETag?.ToLowerInvariant(),
      RepositoryName = repositoryName,
      Product = artifact.Key.Product,
      ProductLower = artifact.Key.Product.ToLowerInvariant(),
      Bit = artifact.Key.Bit,
      Generation = artifact.Key.Generation,
      Patch = artifact.Version.Patch,
      Build = artifact.Version.Build,
      Hotfix = artifact.Version.Hotfix,
      Annotation = artifact.Version.Annotation,
      AnnotationLower = artifact.Version.Annotation?.ToLowerInvariant()
    };

    Add(entity);
    SaveChanges();
  }

  protected override void CleanUp()
  {
  }
}
