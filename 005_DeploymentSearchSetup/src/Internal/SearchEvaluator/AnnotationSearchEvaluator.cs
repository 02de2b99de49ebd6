/*
 * Filters setups by annotation when the criteria carry one: IsRelevant gates it on a non-empty
 * Annotation, and Search builds a deferred query on the shared context's Setups set.
 */
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Deployment.Search.Setup.Internal.SearchEvaluator;

internal class AnnotationSearchEvaluator : ISearchEvaluator<SetupSearchCriteria, SSetup>
{
  private readonly SetupSearchDbContext _dbContext;

  public AnnotationSearchEvaluator(SetupSearchDbContext setupDbContext)
  {
    _dbContext = setupDbContext;
  }

  public bool IsRelevant(SetupSearchCriteria searchCriteria)
  {
    return !string.IsNullOrEmpty(searchCriteria.Annotation);
  }

  public IEnumerable<SSetup> Search(SetupSearchCriteria searchCriteria)
  {
    // The criteria text is lowercased, and each row's AnnotationLower serves as the LIKE pattern
    // it is tested against.
    return _dbContext.Setups.Where(setup =>
        EF.Functions.Like(searchCriteria.Annotation.ToLowerInvariant(), setup.AnnotationLower)
        );
  }
}
