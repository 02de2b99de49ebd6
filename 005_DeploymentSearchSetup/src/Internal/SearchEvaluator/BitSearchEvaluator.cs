/*
 * Filters setups by exact Bit value using the context passed in by
 * SetupSearchDbContext.GetSearchEvaluators; Search returns a deferred query, not loaded rows.
 */
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace Deployment.Search.Setup.Internal.SearchEvaluator;

internal class BitSearchEvaluator : ISearchEvaluator<SetupSearchCriteria, SSetup>
{
  private readonly SetupSearchDbContext _dbContext;

  public BitSearchEvaluator(SetupSearchDbContext setupDbContext)
  {
    _dbContext = setupDbContext;
  }

  public bool IsRelevant(SetupSearchCriteria searchCriteria)
  {
    // Zero is the default of the int criterion, so a Bit of 0 switches this filter off.
    return searchCriteria.Bit != 0;
  }

  public IEnumerable<SSetup> Search(SetupSearchCriteria searchCriteria)
  {
    return _dbContext.Setups.Where(setup => setup.Bit == searchCriteria.Bit);
  }
}
