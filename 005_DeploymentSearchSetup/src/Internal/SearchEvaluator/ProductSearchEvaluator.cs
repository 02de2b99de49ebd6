/*
 * Filters setups by product name with wildcards. The criteria value goes through
 * SqlUtils.ConvertToSqlLikeString and is matched as a LIKE pattern against the stored lowercase
 * ProductLower column.
 */
using Deployment.Search.Internal;
using Deployment.Search.Setup.Internal.Entity;
using Deployment.Search.Setup.SearchCriteria;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace Deployment.Search.Setup.Internal.SearchEvaluator;

internal class ProductSearchEvaluator : ISearchEvaluator<SetupSearchCriteria, SSetup>
{
  private readonly SetupSearchDbContext _dbContext;

  public ProductSearchEvaluator(SetupSearchDbContext setupDbContext)
  {
    _dbContext = setupDbContext;
  }

  public bool IsRelevant(SetupSearchCriteria searchCriteria)
  {
    return !string.IsNullOrEmpty(searchCriteria.Product);
  }

  public IEnumerable<SSetup> Search(SetupSearchCriteria searchCriteria)
  {
    // Example: "Server*" becomes "server%" and matches a row whose ProductLower is "server core".
    return _dbContext.Setups.Where(setup =>
        EF.Functions.Like(setup.ProductLower, SqlUtils.ConvertToSqlLikeString(searchCriteria.Product))

    );
  }
}
