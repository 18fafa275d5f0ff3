/*
 * Checks the metadata database on PostgreSQL from start to finish. Each test builds a connection
 * string naming a new database and fills it through PaContext's start-up migration or
 * EnsureCreated. It then reads the result back through a context from PaContextFactoryForPostgres.
 * The database is dropped in a finally block, so a failed assertion still removes it. The tests
 * that go through DatabaseCoreSettingsProvider or JsonProjectSerializer first set Settings.Default
 * to Postgres options and put the saved value back in their finally block, so the shared static is
 * left as they found it.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Serialization;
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
        /// <summary>
        /// When the environment variable is set, its server and credentials replace the local
        /// default. In either case Database is overwritten with "pa_test_" plus a GUID in "N"
        /// format (32 hex digits with no dashes), so repeated or parallel runs each get their own
        /// database and the name stays a plain identifier.
        /// </summary>
        private static string CreateConnectionString() =>
            new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("PA_TEST_POSTGRES_CONNECTION_STRING")
                                              ?? "Host=127.0.0.1;Username=processanalyzer;Password=processanalyzer")
            {
                Database = "pa_test_" + Guid.NewGuid().ToString("N")
            }.ConnectionString;

        /// <summary>
        /// Only the provider and the two start-up switches are set. As a test below shows,
        /// CreateDatabase false makes the start-up migration leave a missing database uncreated.
        /// </summary>
        private static ApplicationOptions Options(bool createDatabase, bool updateDatabaseIfNeeded) =>
            new() { DatabaseProvider = "Postgres", CreateDatabase = createDatabase, UpdateDatabaseIfNeeded = updateDatabaseIfNeeded };

        /// <summary>
        /// EnsureDeleted drops the database if it exists and does nothing if it doesn't, so this
        /// cleanup also works after a test in which no database was ever created.
        /// </summary>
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
                // On the new database the start-up migration reports work done (true). The second
                // call at the end of the test, on the same database, must report nothing to do
                // (false).
                Assert.True(PaContext.UpdateDatabaseAtStartup(Options(true, true), connectionString));

                using (var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString))
                {
                    // Include and ThenInclude load the user's roles and each role in the same
                    // query, so Role.Name can be read after Single returns. Id 1 must be the
                    // seeded administrator.
                    var administrator = context.Users.Include(user => user.UserRoles).ThenInclude(userRole => userRole.Role).Single(user => user.Id == 1);
                    Assert.Equal("Administrator", administrator.LogOnName);
                    Assert.Equal(["Administrator"], administrator.UserRoles.Select(userRole => userRole.Role.Name));
                    // The seeded configuration row keeps the version as a string, so it is
                    // compared with "106" and not with a number.
                    Assert.Equal("106", context.Configuration.Single(setting => setting.Key == "DatabaseVersion").Value);
                    // No migration in the assembly may be missing from the database's migration
                    // history after the start-up run.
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
        public void PostgresModelCreatesItsSchemaWithTheUniqueModelNameIndex()
        {
            var connectionString = CreateConnectionString();
            try
            {
                using var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString);
                Assert.True(context.Database.EnsureCreated());
                // The count of pg_indexes rows with that index name must be 1, which shows the
                // model itself declares the unique index, since EnsureCreated builds the schema
                // from the model without migrations. SqlQueryRaw with a scalar type reads a column
                // named "Value", hence the alias, and ::int casts PostgreSQL's bigint COUNT to
                // int.
                Assert.Equal(1, context.Database.SqlQueryRaw<int>("SELECT COUNT(*)::int AS \"Value\" FROM pg_indexes WHERE indexname = 'PA_MODEL_UNIQUE_NAME_IN_PROJECT'").Single());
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
                // Without CreateDatabase the start-up migration returns false, and the following
                // CanConnect shows the database was never made.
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
                // The return value is not checked here. The test only needs the schema and the
                // seeded administrator with id 1, which the audit fields below refer to.
                PaContext.UpdateDatabaseAtStartup(Options(true, false), connectionString);
                using var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString);
                var now = DateTime.Now;
                var user = new DbUser { LogOnName = "analyst", CreatedByUserId = 1, LastModifiedByUserId = 1, CreatedDate = now, LastModifiedDate = now };
                // A group is a DbUser row marked by the Group flag. Membership goes through
                // UserGroups, and roles can then be given to the group.
                var group = new DbUser { LogOnName = "analysts", Flags = (int)User.Type.Group, CreatedByUserId = 1, LastModifiedByUserId = 1, CreatedDate = now, LastModifiedDate = now };
                var parent = new DbProject { Name = "parent" };
                var child = new DbProject { Name = "child", ParentProject = parent };
                var other = new DbProject { Name = "other" };
                // This project is a child of parent like child is, but flagged IsDeleted, so the
                // last argument of GetProjectIdsWithPermissions can be told apart below.
                var deleted = new DbProject { Name = "deleted", ParentProject = parent, Flags = DbProject.Flag.IsDeleted };
                context.AddRange(user, group, parent, child, other, deleted);
                // This first save assigns the ids that the membership and role rows added next
                // need.
                context.SaveChanges();
                // Viewer (role 6: GenericRead) in the parent project through the group.
                context.UserGroups.Add(new DbUserGroup { GroupId = group.Id, MemberId = user.Id });
                context.UserRoles.Add(new DbUserRole { UserId = group.Id, RoleId = 6, ProjectId = parent.Id });
                context.SaveChanges();

                // The role on parent reaches both its children through the group membership, and
                // "other" is left out. With false as the last argument the deleted child is
                // included.
                Assert.Equal(new[] { parent.Id, child.Id, deleted.Id }.Order(), context.GetProjectIdsWithPermissions([PermissionType.GenericRead], user.Id, false).Order());
                // With true the deleted child is dropped and only parent and child remain.
                Assert.Equal(new[] { parent.Id, child.Id }.Order(), context.GetProjectIdsWithPermissions([PermissionType.GenericRead], user.Id, true).Order());
                // Asking for GenericRead and GenericWrite together returns nothing, because the
                // role held here grants only GenericRead. So every listed permission must hold.
                Assert.Empty(context.GetProjectIdsWithPermissions([PermissionType.GenericRead, PermissionType.GenericWrite], user.Id, false));
                // The administrator's role is global.
                Assert.Equal(new[] { parent.Id, child.Id, other.Id }.Order(), context.GetProjectIdsWithPermissions([PermissionType.GenericWrite], 1, true).Order());
            }
            finally
            {
                DropDatabase(connectionString);
            }
        }

        [Fact]
        public void SettingsAreReadFromTheConfigurationTableAndInvalidRowsAreSkipped()
        {
            var connectionString = CreateConnectionString();
            // Settings.Default is a shared static, so the previous value is kept here and restored
            // in finally.
            var settings = Settings.Default;
            Settings.Default = Options(true, false);
            try
            {
                PaContext.UpdateDatabaseAtStartup(Settings.Default, connectionString);
                // Right after the migration, the seeded version row is read as the number 106 and
                // marked as configured.
                var loaded = new DatabaseCoreSettingsProvider(connectionString).LoadCoreSettings();
                Assert.Equal(106, loaded.DatabaseVersion);
                Assert.True(loaded.IsSystemSettingConfigured(nameof(CoreSettings.DatabaseVersion)));

                using (var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString))
                {
                    // The value is overwritten with "x", a value that can't be read as a version
                    // number.
                    context.Configuration.Single(setting => setting.Key == "DatabaseVersion").Value = "x";
                    context.SaveChanges();
                }
                // The unreadable row is skipped. DatabaseVersion keeps 5 from the CoreSettings
                // passed in, and the setting reports as not configured.
                loaded = new DatabaseCoreSettingsProvider(connectionString).LoadCoreSettings(new CoreSettings { DatabaseVersion = 5 });
                Assert.Equal(5, loaded.DatabaseVersion);
                Assert.False(loaded.IsSystemSettingConfigured(nameof(CoreSettings.DatabaseVersion)));
            }
            finally
            {
                Settings.Default = settings;
                DropDatabase(connectionString);
            }
        }

        [Fact]
        public void ExportedProjectIsRestoredAsANewProjectOfTheImporter()
        {
            var connectionString = CreateConnectionString();
            var settings = Settings.Default;
            Settings.Default = Options(true, false);
            try
            {
                PaContext.UpdateDatabaseAtStartup(Settings.Default, connectionString);
                long projectId;
                using (var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString))
                {
                    var project = new DbProject { Name = "sales", Description = "", ConfigurationJson = @"{""a"":1}" };
                    var model = new DbModel { Project = project, Name = "orders", Description = "", Configuration = @"{""DataSource"":{}}" };
                    // The project gets a model with one public and one private filter, a dashboard
                    // whose properties hold x = 1, and a script marked as an MCP tool.
                    context.AddRange(project, model,
                        new DbFilter { Model = model, Name = "open", PublishMode = PublishMode.Public, RulesJson = @"{""Items"":[]}" },
                        new DbFilter { Model = model, Name = "mine", PublishMode = PublishMode.Private },
                        new DbDashboard { Project = project, Name = "board", Identifier = "b1", Type = WorkspaceElementType.View, PropertiesString = @"{""x"":1}" },
                        new DbScript { Project = project, Name = "tool", Text = "1 + 1", Language = (int)Script.ScriptLanguage.Expression, McpPrimitiveType = Script.McpPrimitiveTypeType.Tool });
                    context.SaveChanges();
                    // The id is kept after this context is disposed, so the copy can be told apart
                    // from the source later.
                    projectId = project.Id;
                }

                var serializer = new JsonProjectSerializer(connectionString);
                // The output of Serialize is passed straight to Deserialize, so the whole round
                // trip runs without a file. The report lists the ids of the projects that were
                // created.
                var report = serializer.Deserialize(null, 1, serializer.Serialize(projectId), []);

                using (var context = new PaContextFactoryForPostgres().CreateMetadataEntityFrameworkContext(connectionString))
                {
                    // Single requires that the import created exactly one project.
                    var copy = context.Projects.Single(project => project.Id == report.ProjectIds.Single());
                    // The restored project must get a new id; it must not overwrite the exported
                    // one.
                    Assert.NotEqual(projectId, copy.Id);
                    Assert.Equal("sales", copy.Name);
                    var model = context.Models.Single(item => item.ProjectId == copy.Id);
                    // Only the published filter travels with the model.
                    Assert.Equal(["open"], context.Filters.Where(filter => filter.ModelId == model.Id).Select(filter => filter.Name));
                    // Properties is parsed from the stored PropertiesString, so x comes back as 1.
                    Assert.Equal(1, (int)context.Dashboards.Single(dashboard => dashboard.ProjectId == copy.Id && dashboard.Identifier == "b1").Properties["x"]);
                    Assert.Equal(Script.McpPrimitiveTypeType.Tool, context.Scripts.Single(script => script.ProjectId == copy.Id).McpPrimitiveType);
                    // The copied project must carry a role row for user 1.
                    Assert.Contains(context.UserRoles, userRole => userRole.ProjectId == copy.Id && userRole.UserId == 1 && userRole.RoleId == 1);
                }
            }
            finally
            {
                Settings.Default = settings;
                DropDatabase(connectionString);
            }
        }
    }
}
