/*
 * Checks the core's session manager, the loading of core settings and the web API core's
 * parameters. Session tests give ServiceSessionManager a FakeCore, a DispatchProxy over
 * ICoreInterface that hands every call to a test lambda. That lambda answers only
 * GetPermissionsForUser and records the project it was asked about, so a test can tell whether the
 * manager went to the core. Settings tests chain providers through CoreSettingsBuilder and set an
 * environment variable. Parameter tests construct WebApiCore from a settings dictionary.
 */
using System.Reflection;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Properties;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.Utils;
using Xunit;

// The core's settings, the calculation context registrations and the environment are process-wide: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selvano.ProcessAnalyzer.Common.Tests
{
    /// <summary>
    /// A core that answers only the calls a test gives it (the session manager's permission questions).
    /// </summary>
    public class FakeCore : DispatchProxy
    {
        /// <summary>
        /// Set in Create right after the proxy is built, so each proxy carries its own handler.
        /// </summary>
        private Func<MethodInfo, object[], object> _handler;

        public static ICoreInterface Create(Func<MethodInfo, object[], object> handler)
        {
            // DispatchProxy.Create makes a type that implements ICoreInterface and derives from
            // FakeCore, so the cast through object reaches the handler field.
            var core = Create<ICoreInterface, FakeCore>();
            ((FakeCore)(object)core)._handler = handler;
            return core;
        }

        /// <summary>
        /// Every interface call, property accessors included, arrives here with its MethodInfo and
        /// arguments.
        /// </summary>
        protected override object Invoke(MethodInfo targetMethod, object[] args) => _handler(targetMethod, args);
    }

    public class SessionAndPermissionTests
    {
        /// <summary>
        /// The fake core grants the same permissions for every project. The list lets a test assert
        /// which project ids were asked for, or that none were.
        /// </summary>
        private static (ServiceSessionManager manager, List<long> askedProjects) CreateManager(params PermissionType[] granted)
        {
            var askedProjects = new List<long>();
            var core = FakeCore.Create((method, args) =>
            {
                // Any other core call throws, so a passing test shows the manager used nothing
                // else.
                if (method.Name != nameof(ICoreInterface.GetPermissionsForUser))
                    throw new NotSupportedException(method.Name);
                // args[1] is the project id, which later asserts look for, such as 5L.
                askedProjects.Add((long)args[1]);
                return new HashSet<PermissionType>(granted);
            });
            return (new ServiceSessionManager(core), askedProjects);
        }

        [Fact]
        public void CreatedSessionIsTheThreadsSessionAndIsValidatedWithoutTheDatabase()
        {
            var (manager, _) = CreateManager();
            var sessionId = Session.Session.CreateId();

            // CreateSession also makes the new session the current one, as the next two asserts
            // show.
            var session = manager.CreateSession(7, "user", sessionId, "10.0.0.1");

            Assert.Same(session, manager.CurrentSession);
            Assert.Equal(7, manager.CurrentUserId);
            // The same id and address return the same session object with no core call, since the
            // fake would throw on any other method.
            Assert.Same(session, manager.ValidateSession(sessionId, "10.0.0.1"));
        }

        [Fact]
        public void EmptySessionIdIsInvalid()
        {
            var (manager, _) = CreateManager();
            // An empty session id is refused with a FaultException.
            Assert.ThrowsAny<FaultException>(() => manager.ValidateSession("", "10.0.0.1"));
        }

        [Fact]
        public void UserNeedsAllRequestedPermissionsForProject()
        {
            var (manager, askedProjects) = CreateManager(PermissionType.GenericRead, PermissionType.GenericWrite);
            manager.CreateSession(3, "user", Session.Session.CreateId(), "10.0.0.1");

            // The user must hold every requested permission: GenericRead alone passes, but adding
            // DeleteModel, which the core did not grant, fails.
            Assert.True(manager.UserHasPermissionForProject(new[] { PermissionType.GenericRead }, 5));
            Assert.False(manager.UserHasPermissionForProject(new[] { PermissionType.GenericRead, PermissionType.DeleteModel }, 5));
            // CheckUserPermissionForProject is the throwing form of the same check.
            Assert.Throws<FaultException<UnauthorizedAccess>>(() => manager.CheckUserPermissionForProject(new[] { PermissionType.DeleteModel }, 5));
            Assert.Contains(5L, askedProjects);
        }

        [Fact]
        public void RootProjectGrantsOnlyOpenModelWithoutAskingTheCore()
        {
            var (manager, askedProjects) = CreateManager(PermissionType.GenericRead, PermissionType.GenericWrite);
            manager.CreateSession(3, "user", Session.Session.CreateId(), "10.0.0.1");

            // Project -1 is answered without the core: OpenModel is granted and GenericWrite
            // refused, even though the core would grant it.
            Assert.True(manager.UserHasPermissionForProject(new[] { PermissionType.OpenModel }, -1));
            Assert.False(manager.UserHasPermissionForProject(new[] { PermissionType.GenericWrite }, -1));
            Assert.Empty(askedProjects);
        }

        [Fact]
        public void BuiltInSessionPermissionsForProjectZeroApplyToEveryProject()
        {
            var (manager, askedProjects) = CreateManager();
            // A built-in session gets its permissions per project directly, so the core is never
            // asked.
            manager.CurrentSession = Session.Session.InitializeForBuiltInSession(manager, "Builtin", Session.Session.CreateId(),
                new Dictionary<long, HashSet<PermissionType>>
                {
                    [0] = new HashSet<PermissionType> { PermissionType.GenericRead },
                    [9] = new HashSet<PermissionType> { PermissionType.GenericWrite }
                });

            // Project 9 combines its own GenericWrite with project 0's GenericRead, so both
            // requested permissions are held.
            Assert.True(manager.UserHasPermissionForProject(new[] { PermissionType.GenericRead, PermissionType.GenericWrite }, 9));
            // Project 4 has no entry, so only project 0's GenericRead applies to it.
            Assert.True(manager.UserHasPermissionForProject(new[] { PermissionType.GenericRead }, 4));
            Assert.False(manager.UserHasPermissionForProject(new[] { PermissionType.GenericWrite }, 4));
            Assert.Empty(askedProjects);
        }
    }

    public class SettingsTests
    {
        /// <summary>
        /// Sets QueryTimeout on the settings it is given, or on new ones, and counts how often it
        /// is loaded.
        /// </summary>
        private class CountingProvider : ICoreSettingsProvider<CoreSettings>
        {
            private readonly int _queryTimeout;
            public int Loads;

            public CountingProvider(int queryTimeout) => _queryTimeout = queryTimeout;

            public CoreSettings LoadCoreSettings(CoreSettings initialSettings = null)
            {
                Loads++;
                var settings = initialSettings ?? new CoreSettings();
                settings.QueryTimeout = _queryTimeout;
                return settings;
            }
        }

        [Fact]
        public void LaterProviderWinsAndSettingsAreLoadedAgainOnlyOnUpdate()
        {
            var database = new CountingProvider(100);
            var environment = new CountingProvider(200);
            // The environment provider is added last, so its 200 wins over the database provider's
            // 100.
            var settings = new CoreSettingsBuilder<CoreSettings>().AddProvider(database).AddProvider(environment).Build();

            Assert.Equal(200, settings.Current.QueryTimeout);
            // Reading Current twice loads only once, so the settings are kept after the first
            // load.
            Assert.Equal(200, settings.Current.QueryTimeout);
            Assert.Equal(1, database.Loads);

            // GetCoreSettings(true) loads again through every provider, which is why both counts
            // reach 2.
            settings.GetCoreSettings(true);
            Assert.Equal(2, database.Loads);
            Assert.Equal(2, environment.Loads);
        }

        [Fact]
        public void EnvironmentOverridesGivenSettingsAndIgnoresInvalidValues()
        {
            // Environment variables are shared by the whole process, so this one is set and
            // cleared around the test.
            const string name = "QPRPA_QUERY_TIMEOUT";
            try
            {
                Environment.SetEnvironmentVariable(name, "123");
                var fromDatabase = new CoreSettings { QueryTimeout = 50 };
                // A value that parses overrides the given 50 and marks QueryTimeout as configured
                // by the system.
                var settings = new EnvironmentCoreSettingsProvider().LoadCoreSettings(fromDatabase);
                Assert.Equal(123, settings.QueryTimeout);
                Assert.True(settings.IsSystemSettingConfigured(nameof(CoreSettings.QueryTimeout)));

                // A value that does not parse is ignored: the given 50 stays, and the setting is
                // not counted as configured.
                Environment.SetEnvironmentVariable(name, "abc");
                settings = new EnvironmentCoreSettingsProvider().LoadCoreSettings(new CoreSettings { QueryTimeout = 50 });
                Assert.Equal(50, settings.QueryTimeout);
                Assert.False(settings.IsSystemSettingConfigured(nameof(CoreSettings.QueryTimeout)));
            }
            finally
            {
                // Clearing the variable in finally keeps it from reaching other tests even when an
                // assert fails.
                Environment.SetEnvironmentVariable(name, null);
            }
        }
    }

    public class CoreParameterTests
    {
        private static WebApiCore CreateCore(IDictionary<string, string> settings) => new WebApiCore(new HttpClient(), settings);

        [Fact]
        public void CoreKeepsItsOwnCopyOfTheParameters()
        {
            var settings = new Dictionary<string, string> { ["ServiceUrl"] = "http://server/pa/", ["QueryTimeout"] = "45" };
            var core = CreateCore(settings);
            // Changing the caller's dictionary after construction does not reach the core, which
            // keeps 45.
            settings["QueryTimeout"] = "1";

            Assert.Equal(45, core.QueryTimeout);
            // The core adds a default ModelCompatibilityVersion of 3 to its own copy and leaves
            // the caller's dictionary without it.
            Assert.False(settings.ContainsKey("ModelCompatibilityVersion"));
            Assert.Equal("3", core.Parameters["ModelCompatibilityVersion"]);
        }

        [Fact]
        public void QueryTimeoutDefaultsTo300Seconds()
        {
            // With no QueryTimeout among the parameters the core uses 300.
            Assert.Equal(300, CreateCore(new Dictionary<string, string> { ["ServiceUrl"] = "http://server/pa/" }).QueryTimeout);
        }

        [Theory]
        [InlineData("http://server", "http://server/qprpa/")]
        [InlineData("http://server/", "http://server/qprpa/")]
        [InlineData("http://server/pa", "http://server/pa/")]
        public void ServiceUrlGetsTheDefaultApplicationPathOnlyWithoutAPath(string serviceUrl, string baseUrl)
        {
            // A URL with no path, with or without a trailing slash, gets the default application
            // path. A URL that has a path keeps it and only gains a trailing slash.
            Assert.Equal(baseUrl, CreateCore(new Dictionary<string, string> { ["ServiceUrl"] = serviceUrl }).BaseUrl);
        }
    }
}
