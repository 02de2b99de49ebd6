/*
 * Setup search criteria that round-trip through a string dictionary. MaterializeFromDictionary
 * reads seven fields under lowercase keys, SerializeToDictionary writes them back, and Entries
 * counts the filled ones. Empty strings and zero numbers mean unset, matching the IsRelevant
 * checks of the evaluators.
 */
using Deployment.Repository.Setup;
using Deployment.Search.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using Deployment.Repository;

namespace Deployment.Search.Setup.SearchCriteria;

public class SetupSearchCriteria : SearchCriteriaBase, ISearchCriteria<SetupKey, SetupVersion>, IQueryableSearchCriteria
{
  public string Generation { get; set; }
  public int Bit { get; set; }
  public string Product { get; set; }
  public int Patch { get; set; }
  public int Hotfix { get; set; }
  public int Build { get; set; }
  public string Annotation { get; set; }

  /// <summary>
  /// Both arguments must be non-null, or ArgumentNullException is thrown before any field changes.
  /// </summary>
  public void MaterializeFromDictionary(IDictionary<string, string> parameters, IArtifactHandler<SetupKey, SetupVersion> artifactHandler)
  {
    if (parameters == null)
    {
      throw new ArgumentNullException(nameof(parameters));
    }
    if (artifactHandler == null)
    {
      throw new ArgumentNullException(nameof(artifactHandler));
    }

    Generation = MaterializeFromDictionary(parameters, "generation");
    // Numeric values go through int.Parse, so non-numeric text such as "abc" raises
    // FormatException.
    Bit = MaterializeFromDictionary(parameters, "bit", int.Parse);
    Product = MaterializeFromDictionary(parameters, "product");
    Patch = MaterializeFromDictionary(parameters, "patch", int.Parse);
    Hotfix = MaterializeFromDictionary(parameters, "hotfix", int.Parse);
    Build = MaterializeFromDictionary(parameters, "build", int.Parse);
    Annotation = MaterializeFromDictionary(parameters, "annotation");
  }

  public void SerializeToDictionary(IDictionary<string, string> parameters, IArtifactHandler<SetupKey, SetupVersion> artifactHandler)
  {
    if (parameters == null)
    {
      throw new ArgumentNullException(nameof(parameters));
    }

    if (artifactHandler == null)
    {
      throw new ArgumentNullException(nameof(artifactHandler));
    }

    SerializeToDictionary(parameters, "generation", Generation);
    // Zero numbers are written as null, the same value an unset string gives.
    SerializeToDictionary(parameters, "bit", Bit != 0 ? Bit.ToString() : null);
    SerializeToDictionary(parameters, "product", Product);
    SerializeToDictionary(parameters, "patch", Patch != 0 ? Patch.ToString() : null);
    SerializeToDictionary(parameters, "hotfix", Hotfix != 0 ? Hotfix.ToString() : null);
    SerializeToDictionary(parameters, "build", Build != 0 ? Build.ToString() : null);
    SerializeToDictionary(parameters, "annotation", Annotation);
  }

  /// <summary>
  /// Computed count of set criteria, kept out of both JSON serializers.
  /// </summary>
  [Newtonsoft.Json.JsonIgnore]
  [System.Text.Json.Serialization.JsonIgnore]
  public int Entries
  {
    get
    {
        var entries = new bool[] {
        !string.IsNullOrEmpty(Generation),
        Bit != 0,
        !string.IsNullOrEmpty(Product),
        Patch != 0,
        Hotfix != 0,
        Build != 0,
        !string.IsNullOrEmpty(Annotation),
      };
      // Example: Product "a", Bit 64 and Build 0 give 2.
      return entries.Count(x => x);
    }
  }
}
