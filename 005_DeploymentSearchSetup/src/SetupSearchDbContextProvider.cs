/*
 * Creates SetupSearchDbContext instances from one shared options object and can create the search
 * tables.
 */
using Deployment.Search.Setup.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System;

namespace Deployment.Search.Setup;

public class SetupSearchDbContextProvider :
  ISearchDbProxyProvider<SetupSearchDbContext, Repository.Setup.SetupKey,
    Repository.Setup.SetupVersion, SearchCriteria.SetupSearchCriteria, SetupSearchPayload>, ISearchDbProxyCreateScriptExecutor
{
  private readonly DbContextOptions _options;

  public SetupSearchDbContextProvider(DbContextOptions options)
  {
    _options = options ?? throw new ArgumentNullException(nameof(options));
  }

  /// <summary>
  /// Each call returns a new context that the caller must dispose.
  /// </summary>
  public SetupSearchDbContext CreateSearchDbProxy()
  {
    return new SetupSearchDbContext(_options);
  }

  public void ExecuteCreateScript()
  {
    using (var dbContext = CreateSearchDbProxy())
    {
      try
      {
        // Any exception from CreateTables, such as tables that already exist, is caught and
        // ignored, so repeated calls return quietly.
        dbContext.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalDatabaseCreator>().CreateTables();
      }
      catch
      {
        return;
      }
    }
  }
}
