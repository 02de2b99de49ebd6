/*
 * One indexed setup row: source repository, key fields, version fields and download ETag, as
 * written by SetupSearchDbContext.PutRootEntity.
 */
using Deployment.Search.Internal;
using System.Diagnostics.CodeAnalysis;

namespace Deployment.Search.Setup.Internal.Entity;

[ExcludeFromCodeCoverage]
public class SSetup : IRootEntity
{
  public int Id { get; set; }

  public string RepositoryName { get; set; }

  public string ETag { get; set; }
  /// <summary>
  /// The Lower columns hold ToLowerInvariant copies, so the evaluators can match on lowercased
  /// text.
  /// </summary>
  public string ETagLower { get; set; }
  public string Product { get; set; }
  public string ProductLower { get; set; }
  public int Bit { get; set; }
  public string Generation { get; set; }
  public int Patch { get; set; }
  public int Hotfix { get; set; }
  public int Build { get; set; }
  public string Annotation { get; set; }
  public string AnnotationLower { get; set; }
}
