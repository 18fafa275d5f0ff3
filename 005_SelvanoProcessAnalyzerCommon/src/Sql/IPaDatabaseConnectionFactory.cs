/*
 * Internal contract for a factory that builds the process analyzer's database access objects:
 * plain and distributed connections, Entity Framework contexts for migrations and for a given
 * connection string, and registration of the context in a service collection.
 */
using System;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils.Calc.Context;

namespace Selvano.ProcessAnalyzer.Common.Sql;

internal interface IPaDatabaseConnectionFactory
{
    /// <summary>
    /// The default implementation returns the string unchanged; implementers may override it to
    /// adjust the connection string.
    /// </summary>
    public string PrepareConnectionString(string connectionString) => connectionString;

    PaContext CreateMigrationContext();

    /// <summary>
    /// Creates a connection object for accessing the process analyzer database using distributed transactions.
    /// </summary>
    DistributedSqlConnection CreateDistributedConnection(InMemoryCore core);

    DbConnection CreateMetadataDatabaseConnection(string connectionString);

    PaContext CreateMetadataEntityFrameworkContext(string connectionString);

    IServiceCollection AddProcessAnalyzerDbContext(IServiceCollection serviceCollection,
        string connectionString,
        Action<DbContextOptionsBuilder> optionsAction = default);
}
