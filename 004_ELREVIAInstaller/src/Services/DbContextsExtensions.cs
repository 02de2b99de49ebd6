/*
 * Adds a DbContext extension that asks an SQLite database whether a table with a given name
 * exists, by counting matching table entries in its sqlite_master catalog.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace ELREVIA.Installer.Services
{
    public static class DbContextsExtensions
    {
        //https://stackoverflow.com/questions/50109425/ef-core-2-0-check-table-exists
        public static async Task<bool> TableExistsAsync(this DbContext context, string tableName)
        {
            var connection = context.Database.GetDbConnection();
            await connection.OpenAsync();
            try
            {
                {
                    await using var command = connection.CreateCommand();
                    // The name is bound as a parameter instead of being joined into the SQL text,
                    // and SQLite returns the count as a long.
                    command.CommandText = "select count(*) FROM sqlite_master WHERE type='table' and name = @name";
                    var param = command.CreateParameter();
                    param.ParameterName = "@name";
                    param.Value = tableName;
                    command.Parameters.Add(param);
                    long result = (long)await command.ExecuteScalarAsync();
                    return result > 0;
                }
            }
            catch
            {
                // Any exception from running the query reports the table as missing instead of
                // propagating.
                return false;
            }
        }
    }
}
