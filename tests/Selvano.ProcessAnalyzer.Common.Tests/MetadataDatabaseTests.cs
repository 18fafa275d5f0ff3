using Microsoft.EntityFrameworkCore;
using Npgsql;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;
using Xunit;

namespace Selvano.ProcessAnalyzer.Common.Tests
{
    /// <summary>
    /// The metadata database on the local PostgreSQL (README): each test works on a database of its
    /// own, which the start-up migration creates and the test drops.
    /// </summary>
    public class MetadataDatabaseTests
    {
        private static string CreateConnectionString() =>
            new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("PA_TEST_POSTGRES_CONNECTION_STRING")
                                              ?? "Host=127.0.0.1;Username=processanalyzer;Password=processanalyzer")
            {
                Database = "pa_test_" + Guid.NewGuid().ToString("N")
            }.ConnectionString;

        private static ApplicationOptions Options(bool createDatabase, bool updateDatabaseIfNeeded) =>
            new() { DatabaseProvider = "Postgres", CreateDatabase = createDatabase, UpdateDatabaseIfNeeded = updateDatabaseIfNeeded };

        private static void DropDatabase(string connectionString)
        {
            using var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString);
            context.Database.EnsureDeleted();
        }

        [Fact]
        public void StartupMigrationCreatesSchemaWithSeededAdministrator()
        {
            var connectionString = CreateConnectionString();
            try
            {
                Assert.True(PaContext.UpdateDatabaseAtStartup(Options(true, true), connectionString));

                using (var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString))
                {
                    var administrator = context.Users.Include(user => user.UserRoles).ThenInclude(userRole => userRole.Role).Single(user => user.Id == 1);
                    Assert.Equal("Administrator", administrator.LogOnName);
                    Assert.Equal(["Administrator"], administrator.UserRoles.Select(userRole => userRole.Role.Name));
                    Assert.Equal("106", context.Configuration.Single(setting => setting.Key == "DatabaseVersion").Value);
                    Assert.Empty(context.Database.GetPendingMigrations());
                    // The code's model is the one the migrations built.
                    Assert.False(context.Database.HasPendingModelChanges());
                }

                // The next start finds nothing to apply.
                Assert.False(PaContext.UpdateDatabaseAtStartup(Options(true, true), connectionString));
            }
            finally
            {
                DropDatabase(connectionString);
            }
        }

        [Fact]
        public void StartupMigrationLeavesMissingDatabaseAloneWithoutCreateDatabase()
        {
            var connectionString = CreateConnectionString();
            try
            {
                Assert.False(PaContext.UpdateDatabaseAtStartup(Options(false, true), connectionString));
                using var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString);
                Assert.False(context.Database.CanConnect());
            }
            finally
            {
                DropDatabase(connectionString);
            }
        }

        [Fact]
        public void ProjectRolesHoldInSubProjectsAndGlobalRolesEverywhere()
        {
            var connectionString = CreateConnectionString();
            try
            {
                PaContext.UpdateDatabaseAtStartup(Options(true, false), connectionString);
                using var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString);
                var now = DateTime.Now;
                var user = new DbUser { LogOnName = "analyst", CreatedByUserId = 1, LastModifiedByUserId = 1, CreatedDate = now, LastModifiedDate = now };
                var group = new DbUser { LogOnName = "analysts", Flags = 1, CreatedByUserId = 1, LastModifiedByUserId = 1, CreatedDate = now, LastModifiedDate = now };
                var parent = new DbProject { Name = "parent" };
                var child = new DbProject { Name = "child", ParentProject = parent };
                var other = new DbProject { Name = "other" };
                var deleted = new DbProject { Name = "deleted", ParentProject = parent, Flags = DbProject.Flag.IsDeleted };
                context.AddRange(user, group, parent, child, other, deleted);
                context.SaveChanges();
                // Viewer (role 6: GenericRead) in the parent project through the group.
                context.UserGroups.Add(new DbUserGroup { GroupId = group.Id, MemberId = user.Id });
                context.UserRoles.Add(new DbUserRole { UserId = group.Id, RoleId = 6, ProjectId = parent.Id });
                context.SaveChanges();

                Assert.Equal(new[] { parent.Id, child.Id, deleted.Id }.Order(), context.GetProjectIdsWithPermissions([PermissionType.GenericRead], user.Id, false).Order());
                Assert.Equal(new[] { parent.Id, child.Id }.Order(), context.GetProjectIdsWithPermissions([PermissionType.GenericRead], user.Id, true).Order());
                Assert.Empty(context.GetProjectIdsWithPermissions([PermissionType.GenericRead, PermissionType.GenericWrite], user.Id, false));
                // The administrator's role is global.
                Assert.Equal(new[] { parent.Id, child.Id, other.Id }.Order(), context.GetProjectIdsWithPermissions([PermissionType.GenericWrite], 1, true).Order());
            }
            finally
            {
                DropDatabase(connectionString);
            }
        }
    }
}
