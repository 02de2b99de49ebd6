/*
 * Filters setups by exact Hotfix number; the context that builds this evaluator also supplies the
 * Setups set the deferred query runs on.
 */
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace Deployment.Search.Setup.Internal.SearchEvaluator;

internal class HotfixSearchEvaluator : ISearchEvaluator<SetupSearchCriteria, SSetup>
{
  private readonly SetupSearchDbContext _dbContext;

  public HotfixSearchEvaluator(SetupSearchDbContext setupDbContext)
  {
    _dbContext = setupDbContext;
  }

  public bool IsRelevant(SetupSearchCriteria searchCriteria)
  {
    // A Hotfix of 0 is the int default and means no hotfix filter.
    return searchCriteria.Hotfix != 0;
  }

  public IEnumerable<SSetup> Search(SetupSearchCriteria searchCriteria)
  {
    return _dbContext.Setups.Where(setup => searchCriteria.Hotfix == setup.Hotfix);
  }
}
