/*
 * Registers the application's Entity Framework Core DbContext in a DI container. The work goes to
 * the connection factory set in Settings.Default, so that setting decides the database setup.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Selvano.ProcessAnalyzer.Common.Properties;

namespace Selvano.ProcessAnalyzer.Common.Sql
{
    public static class EntityFrameworkServiceCollectionExtensions
    {
        public static IServiceCollection AddProcessAnalyzerDbContext(
            this IServiceCollection serviceCollection,
            string connectionString,
            Action<DbContextOptionsBuilder> optionsAction = null)
        {
            // Passes all three arguments on unchanged, including a null optionsAction when the
            // caller gives none.
            return Settings.Default.DatabaseConnectionFactory.AddProcessAnalyzerDbContext(
                serviceCollection,
                connectionString,
                optionsAction);
        }
    }
}
