/*
 * Filters setups by generation string. Search first tries to read the criteria as a System.Version
 * and rewrites it into the stored "major.minor SPn" form; text that does not parse is used as
 * given. Either way, each row's stored Generation is the LIKE pattern.
 */
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Deployment.Search.Setup.Internal.SearchEvaluator;

internal class GenerationSearchEvaluator : ISearchEvaluator<SetupSearchCriteria, SSetup>
{
  private readonly SetupSearchDbContext _dbContext;

  private readonly Regex _generationRegex = new Regex(@"(\d.\d)\sSP(\d+)$", RegexOptions.IgnoreCase);

  public GenerationSearchEvaluator(SetupSearchDbContext setupDbContext)
  {
    _dbContext = setupDbContext;
  }

  public bool IsRelevant(SetupSearchCriteria searchCriteria)
  {
    return !string.IsNullOrEmpty(searchCriteria.Generation);
  }

  public IEnumerable<SSetup> Search(SetupSearchCriteria searchCriteria)
  {
    string spStyleGenerationString;

    Version generation;
    if (Version.TryParse(searchCriteria.Generation, out generation))
    {
      if (generation.Revision > 0)
      {
        throw new ArgumentException($"'{generation}' is not a valid generation.'");
      }

      spStyleGenerationString = generation.Major.ToString() + "." + generation.Minor.ToString() + (generation.Build >= 0 ? " SP" + generation.Build.ToString() : "");

      return _dbContext.Setups.Where(setup =>
        EF.Functions.Like(spStyleGenerationString, setup.Generation));
    }

    // Input such as "1.2 SP3" does not parse as a Version and is compared unchanged.
    return _dbContext.Setups.Where(setup =>
        EF.Functions.Like(searchCriteria.Generation, setup.Generation)
    );
  }
}
