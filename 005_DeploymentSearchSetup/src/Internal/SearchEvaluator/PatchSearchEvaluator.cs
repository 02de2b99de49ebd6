/*
 * Filters setups by exact Patch number, returning a deferred query over the shared context's
 * Setups set rather than loaded rows.
 */
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace Deployment.Search.Setup.Internal.SearchEvaluator;

internal class PatchSearchEvaluator : ISearchEvaluator<SetupSearchCriteria, SSetup>
{
  private readonly SetupSearchDbContext _dbContext;

  public PatchSearchEvaluator(SetupSearchDbContext setupDbContext)
  {
    _dbContext = setupDbContext;
  }

  public bool IsRelevant(SetupSearchCriteria searchCriteria)
  {
    // A zero Patch is treated as not given, so this evaluator is skipped.
    return searchCriteria.Patch != 0;
  }

  public IEnumerable<SSetup> Search(SetupSearchCriteria searchCriteria)
  {
    return _dbContext.Setups.Where(setup => searchCriteria.Patch == setup.Patch);
  }
}
