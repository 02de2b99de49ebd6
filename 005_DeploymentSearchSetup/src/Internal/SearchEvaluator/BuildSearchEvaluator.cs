/*
 * Filters setups by exact Build number through a deferred query on the Setups set of the context
 * that creates this evaluator.
 */
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using System.Collections.Generic;
using System.Linq;

namespace Deployment.Search.Setup.Internal.SearchEvaluator;

internal class BuildSearchEvaluator : ISearchEvaluator<SetupSearchCriteria, SSetup>
{
  private readonly SetupSearchDbContext _dbContext;

  public BuildSearchEvaluator(SetupSearchDbContext setupDbContext)
  {
    _dbContext = setupDbContext;
  }

  public bool IsRelevant(SetupSearchCriteria searchCriteria)
  {
    // A Build of 0 counts as unset and leaves this filter out.
    return searchCriteria.Build != 0;
  }

  public IEnumerable<SSetup> Search(SetupSearchCriteria searchCriteria)
  {
    return _dbContext.Setups.Where(setup => searchCriteria.Build == setup.Build);
  }
}
