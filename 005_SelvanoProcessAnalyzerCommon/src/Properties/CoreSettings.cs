/*
 * Holds the Core's settings as plain properties and records, by name, which settings have been
 * configured and which were overridden from the environment. It turns the configured ones into
 * name-to-value dictionaries. The JSON-valued settings ExternalOAuthServerConfiguration,
 * BuiltInOAuthServerConfiguration and McpServerConfiguration are parsed on first use into typed
 * objects, which are kept in private fields and drive the derived enabled flags.
 * MarkSystemSettingConfigured must be called for a name before GetReadableSystemSettings or
 * GetEffectiveSystemSettings will emit it, so a property holding only its default is left out.
 * TryGetSystemSettingMetadata is a static, hand-written table of each emitted name's access flags
 * and value type. Any change to a setting's name or type has to be made in the property, both
 * builders and that table.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Properties
{
    /// <summary>
    /// Not thread-safe by itself: the two name sets are plain HashSets and the lazy parse fields
    /// are written without locking, so concurrent marking or first access from several threads is
    /// unsynchronized.
    /// </summary>
    public class CoreSettings
    {
        /// <summary>
        /// Filled by MarkSystemSettingConfigured and read by both dictionary builders. Because the
        /// comparer ignores case, marking "smtpport" makes the builders' check for "SmtpPort"
        /// succeed.
        /// </summary>
        private readonly HashSet<string> configuredSystemSettings = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by MarkSystemSettingEnvironmentOverridden and read only through
        /// IsSystemSettingEnvironmentOverridden. Neither dictionary builder consults it, so an
        /// overridden setting is emitted exactly like any other configured one.
        /// </summary>
        private readonly HashSet<string> environmentOverriddenSystemSettings = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cache for ExternalOAuthServerConfigurationObject. It stays null until a parse returns an
        /// object, and it is never cleared, so setting the JSON string after a successful parse
        /// does not change the cached object.
        /// </summary>
        private ExternalOAuthServerConfiguration _externalOAuthServerConfiguration;
        /// <summary>
        /// Cache for BuiltInOAuthServerConfigurationObject, with the same rule: once filled it
        /// keeps the first parsed object for the life of this instance.
        /// </summary>
        private BuiltInOAuthServerConfiguration _builtInOAuthServerConfigurationObject;
        /// <summary>
        /// Cache for McpServerConfigurationObject. A blank setting inside a Snowpark container
        /// still fills it, because Parse then returns a new default instance rather than null.
        /// </summary>
        private McpServerConfiguration _mcpServerConfiguration;

        /// <summary>
        /// Has no SystemSetting attribute, yet the metadata table lists it as a read-write string.
        /// The table is written out separately from the attributes, so each must be edited when the
        /// other changes.
        /// </summary>
        public string DefaultDataSource { get; set; }

        /// <summary>
        /// ReadOnly plus Secret here matches its metadata entry. It is emitted by
        /// GetEffectiveSystemSettings when configured, but GetReadableSystemSettings never emits
        /// it.
        /// </summary>
        [DatabaseOnly]
        [SystemSetting(SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret)]
        public int DatabaseVersion { get; set; } = 0;

        /// <summary>
        /// Same access flags as DatabaseVersion. It appears only in the effective settings
        /// dictionary, under the name InitializationScriptDatabaseVersion.
        /// </summary>
        [DatabaseOnly]
        [SystemSetting(SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret)]
        public int InitializationScriptDatabaseVersion { get; set; } = 0;

        /// <summary>
        /// ReadOnly and Secret like the other database version fields, so it is kept out of the
        /// readable dictionary. It defaults to 0 until loaded.
        /// </summary>
        [DatabaseOnly]
        [SystemSetting(SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret)]
        public int MinimumDatabaseVersion { get; set; } = 0;

        /// <summary>
        /// Typed as Integer in the metadata table. It is emitted only by
        /// GetEffectiveSystemSettings, because its Secret flag keeps it out of the readable list.
        /// </summary>
        [DatabaseOnly]
        [SystemSetting(SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret)]
        public int DatabaseAvailabilityMode { get; set; } = 0;

        /// <summary>
        /// The only string among the DatabaseOnly settings. It stays null until loaded and is
        /// emitted only in the effective dictionary.
        /// </summary>
        [DatabaseOnly]
        [SystemSetting(SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret)]
        public string DatabaseId { get; set; }

        public string SmtpServer { get; set; }
        public string SmtpAuthenticationUsername { get; set; }
        /// <summary>
        /// Secret, so GetReadableSystemSettings omits it while GetEffectiveSystemSettings includes
        /// it as a plain string once configured.
        /// </summary>
        [SystemSetting(SystemSettingAccess.Secret)] public string SmtpAuthenticationPassword { get; set; }
        /// <summary>
        /// Integer setting with a built-in default. The default is usable in code but is not
        /// emitted until the name is marked configured.
        /// </summary>
        public int SmtpPort { get; set; } = 25;
        public bool SmtpEnableSSL { get; set; }
        public string SmtpFromAddress { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null. ConvertForOutput therefore receives "" for
        /// it when it is configured with no other value.
        /// </summary>
        public string DefaultUiLanguage { get; set; } = "";
        /// <summary>
        /// An integer, not a boolean, in both the builders and the metadata table. Its 0 default is
        /// what code sees when the setting is never configured.
        /// </summary>
        public int DeleteModelsInRecycleBinOnStartup { get; set; } = 0;

        #region SOC2 Compliance
        /// <summary>
        /// Both session limits are read-write integers in the metadata table and appear in both
        /// dictionaries once configured.
        /// </summary>
        public int SessionIdleTimeout { get; set; } = 3600;
        public int SessionMaximumDuration { get; set; } = 86400;
        #endregion

        #region ETL
        /// <summary>
        /// The main-database and sandbox bulk copy pairs are separate settings with equal defaults.
        /// Changing one pair leaves the other untouched.
        /// </summary>
        public int DatabaseBulkCopyTimeout { get; set; } = 600;
        public int DatabaseBulkCopyBatchSize { get; set; } = 5000;
        /// <summary>
        /// Secret, so it is emitted only by GetEffectiveSystemSettings. It starts as null here,
        /// with no default of its own.
        /// </summary>
        [SystemSetting(SystemSettingAccess.Secret)] public string SandboxDatabaseConnectionString { get; set; }
        /// <summary>
        /// Read-write integer with default 2. It is emitted in both dictionaries when configured.
        /// </summary>
        public int StartupModelLoadingMaxParallelism { get; set; } = 2;
        /// <summary>
        /// Read-write integer with default 4. It is listed in both builders under this exact name.
        /// </summary>
        public int NumberOfParallelModelReaders { get; set; } = 4;
        public int SandboxDatabaseBulkCopyTimeout { get; set; } = 600;
        public int SandboxDatabaseBulkCopyBatchSize { get; set; } = 5000;
        #endregion

        public string DefaultDateFormat { get; set; } = "";
        /// <summary>
        /// A plain int with no initializer, so it reads as 0 unless loaded. It is typed Integer in
        /// both builders.
        /// </summary>
        public int DefaultFirstDayOfWeek { get; set; }
        public bool DefaultUse12HourClock { get; set; }

        /// <summary>
        /// Null until set; emitted as a string in both dictionaries once configured.
        /// </summary>
        public string DefaultColorPalette { get; set; }

        /// <summary>
        /// Raw string from which ServiceSchemeAndHost is derived. It is a read-write string setting
        /// in its own right.
        /// </summary>
        public string ServiceProviderLocation { get; set; }

        /// <summary>
        /// Computed on every read and not a stored setting: it has no metadata entry and is not in
        /// either dictionary.
        /// </summary>
        public string ServiceSchemeAndHost
        {
            get
            {
                if (!string.IsNullOrEmpty(ServiceProviderLocation) && Uri.TryCreate(ServiceProviderLocation, UriKind.Absolute, out var uri))
                    return $"{uri.Scheme}://{uri.Authority}";

                return null;
            }
        }

        /// <summary>
        /// The SAML attribute names and metadata URL are read-write strings and readable. The two
        /// certificates below are Secret and appear only in the effective dictionary.
        /// </summary>
        public string SAMLUserIdAttribute { get; set; }

        public string SAMLGroupsAttribute { get; set; }

        public string SAMLMetadataUrl { get; set; }

        /// <summary>
        /// Secret string. Its metadata access is Secret alone, without ReadWrite, matching this
        /// attribute.
        /// </summary>
        [SystemSetting(SystemSettingAccess.Secret)]
        public string SAMLSigningCertificate { get; set; }

        /// <summary>
        /// Same handling as SAMLSigningCertificate: excluded from GetReadableSystemSettings,
        /// included in GetEffectiveSystemSettings.
        /// </summary>
        [SystemSetting(SystemSettingAccess.Secret)]
        public string SAMLEncryptionCertificate { get; set; }

        /// <summary>
        /// Boolean setting, emitted in both dictionaries when configured.
        /// </summary>
        public bool AllowNonTemporaryETLTargetTable { get; set; }

        /// <summary>
        /// Stored as an integer. Its values are interpreted outside this class.
        /// </summary>
        public int AuthenticationMethod { get; set; }

        /// <summary>
        /// Secret, so only the effective dictionary carries it. The LDAP user name, filter, search
        /// base and attribute name are not secret and appear in both dictionaries.
        /// </summary>
        [SystemSetting(SystemSettingAccess.Secret)]
        public string LDAPConnectionString { get; set; }

        public string LDAPUserFilter { get; set; }

        public string LDAPUserSearchBase { get; set; }

        public string LDAPUserIdAttributeName { get; set; }

        public string LDAPServerUserName { get; set; }

        /// <summary>
        /// Secret like LDAPConnectionString, while LDAPServerUserName beside it is read-write and
        /// readable.
        /// </summary>
        [SystemSetting(SystemSettingAccess.Secret)]
        public string LDAPServerPassword { get; set; }

        /// <summary>
        /// ReadOnly but not Secret, so unlike the database version fields it still appears in the
        /// readable dictionary. It defaults to the JSON text "[]" and is passed as Json with no
        /// value type.
        /// </summary>
        [SystemSetting(SystemSettingAccess.ReadOnly, Type = SystemSettingValueType.Json)]
        public string ApiRestrictedSettings { get; set; } = "[]";

        /// <summary>
        /// Each external connection string from here to MeaConnectionString is Secret, and each is
        /// emitted only by GetEffectiveSystemSettings.
        /// </summary>
        [SystemSetting(SystemSettingAccess.Secret)]
        public string RedshiftConnectionString { get; set; }

        [SystemSetting(SystemSettingAccess.Secret)]
        public string SnowflakeConnectionString { get; set; }

        [SystemSetting(SystemSettingAccess.Secret)]
        public string SparkConnectionString { get; set; }

        [SystemSetting(SystemSettingAccess.Secret)]
        public string SqlServerConnectionString { get; set; }

        [SystemSetting(SystemSettingAccess.Secret)]
        public string MeaConnectionString { get; set; }

        /// <summary>
        /// Whitespace-only text counts as not set. For example "   " gives false, and any other
        /// non-blank string gives true.
        /// </summary>
        public bool MeaConnectionEnabled => !string.IsNullOrWhiteSpace(MeaConnectionString);

        /// <summary>
        /// McpServerEnabled is evaluated first and may trigger the MCP JSON parse.
        /// MeaConnectionEnabled is checked only when that returns true.
        /// </summary>
        public bool MeaMcpToolsEnabled => McpServerEnabled && MeaConnectionEnabled;

        /// <summary>
        /// EnvVarAttribute gives the name under which env var sources supply this value. The Secret
        /// flag still keeps it out of the readable dictionary.
        /// </summary>
        [EnvVar("QPRPA_OPENAI_API_KEY")]
        [SystemSetting(SystemSettingAccess.Secret)]
        public string OpenAIAPIKey { get; set; }

        /// <summary>
        /// Has a non-null default, so callers get a usable value even when never configured. It is
        /// emitted only once marked configured.
        /// </summary>
        public string OpenAIUrl { get; set; } = "https://api.openai.com/v1/chat/completions";

        /// <summary>
        /// Carries a custom environment variable name. Unlike the API key, it is readable.
        /// </summary>
        [EnvVar("QPRPA_OPENAI_DEFAULT_MODEL_NAME")]
        public string OpenAIDefaultModelName { get; set; } = "gpt-5.4";

        /// <summary>
        /// No default, so it reads null until loaded from the database or its named environment
        /// variable.
        /// </summary>
        [EnvVar("QPRPA_AI_AGENT_DEFAULT_MODEL_NAME")]
        public string AIAgentDefaultModelName { get; set; }

        /// <summary>
        /// Integer default 300. It is listed as a read-write Integer in the metadata table.
        /// </summary>
        public int QueryTimeout { get; set; } = 300;

        public bool CacheOnlyPrimaryKeysForFilters { get; set; }

        /// <summary>
        /// Defaults to true, so external data sources are allowed unless configuration sets false.
        /// </summary>
        public bool AllowExternalDatasources { get; set; } = true;

        /// <summary>
        /// Raw JSON text. JsonValueType tells the settings service which type it holds, and the
        /// same type is passed to ConvertForOutput in both builders.
        /// </summary>
        [SystemSetting(SystemSettingAccess.ReadWrite, Type = SystemSettingValueType.Json, JsonValueType = typeof(ExternalOAuthServerConfiguration))]
        public string ExternalOAuthServerConfiguration { get; set; }

        /// <summary>
        /// Newtonsoft's JsonIgnore keeps the parsed object out when this class is serialized with
        /// Newtonsoft, so only the raw JSON string is written.
        /// </summary>
        [JsonIgnore]
        public ExternalOAuthServerConfiguration ExternalOAuthServerConfigurationObject
        {
            get
            {
                // ExternalOAuthServerConfiguration.Parse returns null for blank or malformed JSON,
                // and a null result is not cached. Each later read therefore parses the string
                // again until it yields an object.
                _externalOAuthServerConfiguration ??= Properties.ExternalOAuthServerConfiguration.Parse(ExternalOAuthServerConfiguration);

                return _externalOAuthServerConfiguration;
            }
        }

        /// <summary>
        /// Needs a parsed object with non-blank Authority and Audience. For example
        /// {"Authority":"a"} parses, but a missing Audience makes this false. Blank or invalid JSON
        /// gives null and also false.
        /// </summary>
        public bool ExternalOAuthEnabled => ExternalOAuthServerConfigurationObject != null
            && !string.IsNullOrWhiteSpace(ExternalOAuthServerConfigurationObject.Authority)
            && !string.IsNullOrWhiteSpace(ExternalOAuthServerConfigurationObject.Audience);

        /// <summary>
        /// Raw JSON whose parsed form controls BuiltInOAuthEnabled. Its JsonValueType matches the
        /// metadata table entry.
        /// </summary>
        [SystemSetting(SystemSettingAccess.ReadWrite, Type = SystemSettingValueType.Json, JsonValueType = typeof(BuiltInOAuthServerConfiguration))]
        public string BuiltInOAuthServerConfiguration { get; set; }

        [JsonIgnore]
        public BuiltInOAuthServerConfiguration BuiltInOAuthServerConfigurationObject
        {
            get
            {
                // The parsed object also holds its signing key and credentials in private fields,
                // so reusing this cached instance reuses them.
                _builtInOAuthServerConfigurationObject ??= Properties.BuiltInOAuthServerConfiguration.Parse(BuiltInOAuthServerConfiguration);

                return _builtInOAuthServerConfigurationObject;
            }
        }

        /// <summary>
        /// Any JSON that deserializes gives true. For example "{}" yields an object with default
        /// values and enables the built-in server, while blank or malformed text gives false.
        /// </summary>
        public bool BuiltInOAuthEnabled => BuiltInOAuthServerConfigurationObject != null;

        /// <summary>
        /// Raw JSON for the MCP server. Its parsed form also gates MeaMcpToolsEnabled.
        /// </summary>
        [SystemSetting(SystemSettingAccess.ReadWrite, Type = SystemSettingValueType.Json, JsonValueType = typeof(McpServerConfiguration))]
        public string McpServerConfiguration { get; set; }

        [JsonIgnore]
        public McpServerConfiguration McpServerConfigurationObject
        {
            get
            {
                // When the string is blank, McpServerConfiguration.Parse returns null outside a
                // Snowpark container but a default instance inside one. That instance is cached
                // here.
                _mcpServerConfiguration ??= Properties.McpServerConfiguration.Parse(McpServerConfiguration);

                return _mcpServerConfiguration;
            }
        }

        /// <summary>
        /// Just a null check on the parsed object. Inside a Snowpark container it is true even when
        /// nothing has been configured.
        /// </summary>
        public bool McpServerEnabled => McpServerConfigurationObject != null;

        /// <summary>
        /// Defaults to "", which stays distinct from the null of AIAgentDefaultModelName when
        /// passed to ConvertForOutput.
        /// </summary>
        public string DefaultCortexAgentsModelName { get; set; } = "";

        /// <summary>
        /// A Json setting with no JsonValueType, so both builders and the metadata table pass null
        /// for its type.
        /// </summary>
        [SystemSetting(SystemSettingAccess.ReadWrite, Type = SystemSettingValueType.Json)]
        public string ContentTranslations { get; set; }

        /// <summary>
        /// The name is not checked against the metadata table, and re-adding a name is harmless
        /// because HashSet.Add just returns false. Only names written into the builders ever reach
        /// their output.
        /// </summary>
        internal void MarkSystemSettingConfigured(string name) => configuredSystemSettings.Add(name);

        /// <summary>
        /// Case-insensitive through the set's comparer. It reports marking only, not whether the
        /// property differs from its default.
        /// </summary>
        public bool IsSystemSettingConfigured(string name) => configuredSystemSettings.Contains(name);

        /// <summary>
        /// Recording an override here does not mark the name configured. A caller that wants it
        /// emitted must also call MarkSystemSettingConfigured.
        /// </summary>
        internal void MarkSystemSettingEnvironmentOverridden(string name) => environmentOverriddenSystemSettings.Add(name);

        internal bool IsSystemSettingEnvironmentOverridden(string name) => environmentOverriddenSystemSettings.Contains(name);

        /// <summary>
        /// Emits each configured setting that is not in restrictedSettings, converted with the last
        /// ConvertForOutput argument true where the effective builder passes false. Every name
        /// whose metadata carries Secret is missing from this list, and every other metadata name
        /// is present. The restricted check uses the exact names below, so matching depends on the
        /// comparer of the caller's set. Example: with SmtpPort and SmtpAuthenticationPassword
        /// configured and nothing restricted, the result holds only SmtpPort.
        /// </summary>
        internal IDictionary<string, object> GetReadableSystemSettings(ISet<string> restrictedSettings)
        {
            // Ordinal keys carry the canonical spelling written below, even when the name was
            // marked with different casing. Each name is added at most once, so Add does not
            // throw.
            var settings = new Dictionary<string, object>(StringComparer.Ordinal);

            // The restrictedSettings lookup runs only after the configured check passes, so the
            // set is queried just for configured names.
            if (configuredSystemSettings.Contains("AIAgentDefaultModelName") && !restrictedSettings.Contains("AIAgentDefaultModelName"))
                settings.Add("AIAgentDefaultModelName", SystemSettingsService.ConvertForOutput(AIAgentDefaultModelName, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("AllowExternalDatasources") && !restrictedSettings.Contains("AllowExternalDatasources"))
                settings.Add("AllowExternalDatasources", SystemSettingsService.ConvertForOutput(AllowExternalDatasources, SystemSettingValueType.Boolean, null, true));

            if (configuredSystemSettings.Contains("AllowNonTemporaryETLTargetTable") && !restrictedSettings.Contains("AllowNonTemporaryETLTargetTable"))
                settings.Add("AllowNonTemporaryETLTargetTable", SystemSettingsService.ConvertForOutput(AllowNonTemporaryETLTargetTable, SystemSettingValueType.Boolean, null, true));

            // Kept in this list because its access is ReadOnly without Secret. Read-only alone
            // does not hide a setting here.
            if (configuredSystemSettings.Contains("ApiRestrictedSettings") && !restrictedSettings.Contains("ApiRestrictedSettings"))
                settings.Add("ApiRestrictedSettings", SystemSettingsService.ConvertForOutput(ApiRestrictedSettings, SystemSettingValueType.Json, null, true));

            if (configuredSystemSettings.Contains("AuthenticationMethod") && !restrictedSettings.Contains("AuthenticationMethod"))
                settings.Add("AuthenticationMethod", SystemSettingsService.ConvertForOutput(AuthenticationMethod, SystemSettingValueType.Integer, null, true));

            // The JSON settings pass their value type so the conversion can work on the typed
            // content. ContentTranslations and ApiRestrictedSettings pass null.
            if (configuredSystemSettings.Contains("BuiltInOAuthServerConfiguration") && !restrictedSettings.Contains("BuiltInOAuthServerConfiguration"))
                settings.Add("BuiltInOAuthServerConfiguration", SystemSettingsService.ConvertForOutput(BuiltInOAuthServerConfiguration, SystemSettingValueType.Json, typeof(BuiltInOAuthServerConfiguration), true));

            if (configuredSystemSettings.Contains("CacheOnlyPrimaryKeysForFilters") && !restrictedSettings.Contains("CacheOnlyPrimaryKeysForFilters"))
                settings.Add("CacheOnlyPrimaryKeysForFilters", SystemSettingsService.ConvertForOutput(CacheOnlyPrimaryKeysForFilters, SystemSettingValueType.Boolean, null, true));

            if (configuredSystemSettings.Contains("ContentTranslations") && !restrictedSettings.Contains("ContentTranslations"))
                settings.Add("ContentTranslations", SystemSettingsService.ConvertForOutput(ContentTranslations, SystemSettingValueType.Json, null, true));

            if (configuredSystemSettings.Contains("DatabaseBulkCopyBatchSize") && !restrictedSettings.Contains("DatabaseBulkCopyBatchSize"))
                settings.Add("DatabaseBulkCopyBatchSize", SystemSettingsService.ConvertForOutput(DatabaseBulkCopyBatchSize, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("DatabaseBulkCopyTimeout") && !restrictedSettings.Contains("DatabaseBulkCopyTimeout"))
                settings.Add("DatabaseBulkCopyTimeout", SystemSettingsService.ConvertForOutput(DatabaseBulkCopyTimeout, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("DefaultColorPalette") && !restrictedSettings.Contains("DefaultColorPalette"))
                settings.Add("DefaultColorPalette", SystemSettingsService.ConvertForOutput(DefaultColorPalette, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("DefaultCortexAgentsModelName") && !restrictedSettings.Contains("DefaultCortexAgentsModelName"))
                settings.Add("DefaultCortexAgentsModelName", SystemSettingsService.ConvertForOutput(DefaultCortexAgentsModelName, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("DefaultDataSource") && !restrictedSettings.Contains("DefaultDataSource"))
                settings.Add("DefaultDataSource", SystemSettingsService.ConvertForOutput(DefaultDataSource, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("DefaultDateFormat") && !restrictedSettings.Contains("DefaultDateFormat"))
                settings.Add("DefaultDateFormat", SystemSettingsService.ConvertForOutput(DefaultDateFormat, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("DefaultFirstDayOfWeek") && !restrictedSettings.Contains("DefaultFirstDayOfWeek"))
                settings.Add("DefaultFirstDayOfWeek", SystemSettingsService.ConvertForOutput(DefaultFirstDayOfWeek, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("DefaultUiLanguage") && !restrictedSettings.Contains("DefaultUiLanguage"))
                settings.Add("DefaultUiLanguage", SystemSettingsService.ConvertForOutput(DefaultUiLanguage, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("DefaultUse12HourClock") && !restrictedSettings.Contains("DefaultUse12HourClock"))
                settings.Add("DefaultUse12HourClock", SystemSettingsService.ConvertForOutput(DefaultUse12HourClock, SystemSettingValueType.Boolean, null, true));

            if (configuredSystemSettings.Contains("DeleteModelsInRecycleBinOnStartup") && !restrictedSettings.Contains("DeleteModelsInRecycleBinOnStartup"))
                settings.Add("DeleteModelsInRecycleBinOnStartup", SystemSettingsService.ConvertForOutput(DeleteModelsInRecycleBinOnStartup, SystemSettingValueType.Integer, null, true));

            // Included even though the parsed type has a member marked
            // SystemSettingSecretAttribute. Any handling of that member happens inside
            // ConvertForOutput.
            if (configuredSystemSettings.Contains("ExternalOAuthServerConfiguration") && !restrictedSettings.Contains("ExternalOAuthServerConfiguration"))
                settings.Add("ExternalOAuthServerConfiguration", SystemSettingsService.ConvertForOutput(ExternalOAuthServerConfiguration, SystemSettingValueType.Json, typeof(ExternalOAuthServerConfiguration), true));

            // LDAPServerUserName is listed, but LDAPConnectionString and LDAPServerPassword are
            // skipped, following their Secret flags.
            if (configuredSystemSettings.Contains("LDAPServerUserName") && !restrictedSettings.Contains("LDAPServerUserName"))
                settings.Add("LDAPServerUserName", SystemSettingsService.ConvertForOutput(LDAPServerUserName, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("LDAPUserFilter") && !restrictedSettings.Contains("LDAPUserFilter"))
                settings.Add("LDAPUserFilter", SystemSettingsService.ConvertForOutput(LDAPUserFilter, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("LDAPUserIdAttributeName") && !restrictedSettings.Contains("LDAPUserIdAttributeName"))
                settings.Add("LDAPUserIdAttributeName", SystemSettingsService.ConvertForOutput(LDAPUserIdAttributeName, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("LDAPUserSearchBase") && !restrictedSettings.Contains("LDAPUserSearchBase"))
                settings.Add("LDAPUserSearchBase", SystemSettingsService.ConvertForOutput(LDAPUserSearchBase, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("McpServerConfiguration") && !restrictedSettings.Contains("McpServerConfiguration"))
                settings.Add("McpServerConfiguration", SystemSettingsService.ConvertForOutput(McpServerConfiguration, SystemSettingValueType.Json, typeof(McpServerConfiguration), true));

            // The next setting in metadata order, MeaConnectionString, is Secret and so has no
            // entry here.
            if (configuredSystemSettings.Contains("NumberOfParallelModelReaders") && !restrictedSettings.Contains("NumberOfParallelModelReaders"))
                settings.Add("NumberOfParallelModelReaders", SystemSettingsService.ConvertForOutput(NumberOfParallelModelReaders, SystemSettingValueType.Integer, null, true));

            // OpenAIAPIKey, which sorts just before this name, is omitted as Secret.
            if (configuredSystemSettings.Contains("OpenAIDefaultModelName") && !restrictedSettings.Contains("OpenAIDefaultModelName"))
                settings.Add("OpenAIDefaultModelName", SystemSettingsService.ConvertForOutput(OpenAIDefaultModelName, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("OpenAIUrl") && !restrictedSettings.Contains("OpenAIUrl"))
                settings.Add("OpenAIUrl", SystemSettingsService.ConvertForOutput(OpenAIUrl, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("QueryTimeout") && !restrictedSettings.Contains("QueryTimeout"))
                settings.Add("QueryTimeout", SystemSettingsService.ConvertForOutput(QueryTimeout, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("SAMLGroupsAttribute") && !restrictedSettings.Contains("SAMLGroupsAttribute"))
                settings.Add("SAMLGroupsAttribute", SystemSettingsService.ConvertForOutput(SAMLGroupsAttribute, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("SAMLMetadataUrl") && !restrictedSettings.Contains("SAMLMetadataUrl"))
                settings.Add("SAMLMetadataUrl", SystemSettingsService.ConvertForOutput(SAMLMetadataUrl, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("SAMLUserIdAttribute") && !restrictedSettings.Contains("SAMLUserIdAttribute"))
                settings.Add("SAMLUserIdAttribute", SystemSettingsService.ConvertForOutput(SAMLUserIdAttribute, SystemSettingValueType.String, null, true));

            // SandboxDatabaseConnectionString is left out after the two sandbox bulk copy integers
            // because it is Secret.
            if (configuredSystemSettings.Contains("SandboxDatabaseBulkCopyBatchSize") && !restrictedSettings.Contains("SandboxDatabaseBulkCopyBatchSize"))
                settings.Add("SandboxDatabaseBulkCopyBatchSize", SystemSettingsService.ConvertForOutput(SandboxDatabaseBulkCopyBatchSize, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("SandboxDatabaseBulkCopyTimeout") && !restrictedSettings.Contains("SandboxDatabaseBulkCopyTimeout"))
                settings.Add("SandboxDatabaseBulkCopyTimeout", SystemSettingsService.ConvertForOutput(SandboxDatabaseBulkCopyTimeout, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("ServiceProviderLocation") && !restrictedSettings.Contains("ServiceProviderLocation"))
                settings.Add("ServiceProviderLocation", SystemSettingsService.ConvertForOutput(ServiceProviderLocation, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("SessionIdleTimeout") && !restrictedSettings.Contains("SessionIdleTimeout"))
                settings.Add("SessionIdleTimeout", SystemSettingsService.ConvertForOutput(SessionIdleTimeout, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("SessionMaximumDuration") && !restrictedSettings.Contains("SessionMaximumDuration"))
                settings.Add("SessionMaximumDuration", SystemSettingsService.ConvertForOutput(SessionMaximumDuration, SystemSettingValueType.Integer, null, true));

            // SmtpAuthenticationPassword is absent between SessionMaximumDuration and this entry,
            // again because of its Secret flag.
            if (configuredSystemSettings.Contains("SmtpAuthenticationUsername") && !restrictedSettings.Contains("SmtpAuthenticationUsername"))
                settings.Add("SmtpAuthenticationUsername", SystemSettingsService.ConvertForOutput(SmtpAuthenticationUsername, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("SmtpEnableSSL") && !restrictedSettings.Contains("SmtpEnableSSL"))
                settings.Add("SmtpEnableSSL", SystemSettingsService.ConvertForOutput(SmtpEnableSSL, SystemSettingValueType.Boolean, null, true));

            if (configuredSystemSettings.Contains("SmtpFromAddress") && !restrictedSettings.Contains("SmtpFromAddress"))
                settings.Add("SmtpFromAddress", SystemSettingsService.ConvertForOutput(SmtpFromAddress, SystemSettingValueType.String, null, true));

            if (configuredSystemSettings.Contains("SmtpPort") && !restrictedSettings.Contains("SmtpPort"))
                settings.Add("SmtpPort", SystemSettingsService.ConvertForOutput(SmtpPort, SystemSettingValueType.Integer, null, true));

            if (configuredSystemSettings.Contains("SmtpServer") && !restrictedSettings.Contains("SmtpServer"))
                settings.Add("SmtpServer", SystemSettingsService.ConvertForOutput(SmtpServer, SystemSettingValueType.String, null, true));

            // The Snowflake, Spark and SQL Server connection strings sort just before this name
            // and are all skipped as Secret.
            if (configuredSystemSettings.Contains("StartupModelLoadingMaxParallelism") && !restrictedSettings.Contains("StartupModelLoadingMaxParallelism"))
                settings.Add("StartupModelLoadingMaxParallelism", SystemSettingsService.ConvertForOutput(StartupModelLoadingMaxParallelism, SystemSettingValueType.Integer, null, true));

            // An empty dictionary is returned when nothing is configured or everything configured
            // is restricted.
            return settings;
        }

        /// <summary>
        /// Emits every configured setting listed in the metadata table, Secret and ReadOnly ones
        /// included, with no restriction filter. The last ConvertForOutput argument is false here.
        /// Example: with DatabaseVersion and SmtpPort configured, both keys appear, though
        /// GetReadableSystemSettings would give only SmtpPort.
        /// </summary>
        internal IDictionary<string, object> GetEffectiveSystemSettings()
        {
            // Same ordinal, canonical-name keying as the readable builder, so the two dictionaries
            // can be compared key by key.
            var settings = new Dictionary<string, object>(StringComparer.Ordinal);

            if (configuredSystemSettings.Contains("AIAgentDefaultModelName"))
                settings.Add("AIAgentDefaultModelName", SystemSettingsService.ConvertForOutput(AIAgentDefaultModelName, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("AllowExternalDatasources"))
                settings.Add("AllowExternalDatasources", SystemSettingsService.ConvertForOutput(AllowExternalDatasources, SystemSettingValueType.Boolean, null, false));

            if (configuredSystemSettings.Contains("AllowNonTemporaryETLTargetTable"))
                settings.Add("AllowNonTemporaryETLTargetTable", SystemSettingsService.ConvertForOutput(AllowNonTemporaryETLTargetTable, SystemSettingValueType.Boolean, null, false));

            if (configuredSystemSettings.Contains("ApiRestrictedSettings"))
                settings.Add("ApiRestrictedSettings", SystemSettingsService.ConvertForOutput(ApiRestrictedSettings, SystemSettingValueType.Json, null, false));

            if (configuredSystemSettings.Contains("AuthenticationMethod"))
                settings.Add("AuthenticationMethod", SystemSettingsService.ConvertForOutput(AuthenticationMethod, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("BuiltInOAuthServerConfiguration"))
                settings.Add("BuiltInOAuthServerConfiguration", SystemSettingsService.ConvertForOutput(BuiltInOAuthServerConfiguration, SystemSettingValueType.Json, typeof(BuiltInOAuthServerConfiguration), false));

            if (configuredSystemSettings.Contains("CacheOnlyPrimaryKeysForFilters"))
                settings.Add("CacheOnlyPrimaryKeysForFilters", SystemSettingsService.ConvertForOutput(CacheOnlyPrimaryKeysForFilters, SystemSettingValueType.Boolean, null, false));

            if (configuredSystemSettings.Contains("ContentTranslations"))
                settings.Add("ContentTranslations", SystemSettingsService.ConvertForOutput(ContentTranslations, SystemSettingValueType.Json, null, false));

            // Appears here but not in the readable dictionary, like the other ReadOnly-plus-Secret
            // database fields.
            if (configuredSystemSettings.Contains("DatabaseAvailabilityMode"))
                settings.Add("DatabaseAvailabilityMode", SystemSettingsService.ConvertForOutput(DatabaseAvailabilityMode, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("DatabaseBulkCopyBatchSize"))
                settings.Add("DatabaseBulkCopyBatchSize", SystemSettingsService.ConvertForOutput(DatabaseBulkCopyBatchSize, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("DatabaseBulkCopyTimeout"))
                settings.Add("DatabaseBulkCopyTimeout", SystemSettingsService.ConvertForOutput(DatabaseBulkCopyTimeout, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("DatabaseId"))
                settings.Add("DatabaseId", SystemSettingsService.ConvertForOutput(DatabaseId, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("DatabaseVersion"))
                settings.Add("DatabaseVersion", SystemSettingsService.ConvertForOutput(DatabaseVersion, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("DefaultColorPalette"))
                settings.Add("DefaultColorPalette", SystemSettingsService.ConvertForOutput(DefaultColorPalette, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("DefaultCortexAgentsModelName"))
                settings.Add("DefaultCortexAgentsModelName", SystemSettingsService.ConvertForOutput(DefaultCortexAgentsModelName, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("DefaultDataSource"))
                settings.Add("DefaultDataSource", SystemSettingsService.ConvertForOutput(DefaultDataSource, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("DefaultDateFormat"))
                settings.Add("DefaultDateFormat", SystemSettingsService.ConvertForOutput(DefaultDateFormat, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("DefaultFirstDayOfWeek"))
                settings.Add("DefaultFirstDayOfWeek", SystemSettingsService.ConvertForOutput(DefaultFirstDayOfWeek, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("DefaultUiLanguage"))
                settings.Add("DefaultUiLanguage", SystemSettingsService.ConvertForOutput(DefaultUiLanguage, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("DefaultUse12HourClock"))
                settings.Add("DefaultUse12HourClock", SystemSettingsService.ConvertForOutput(DefaultUse12HourClock, SystemSettingValueType.Boolean, null, false));

            if (configuredSystemSettings.Contains("DeleteModelsInRecycleBinOnStartup"))
                settings.Add("DeleteModelsInRecycleBinOnStartup", SystemSettingsService.ConvertForOutput(DeleteModelsInRecycleBinOnStartup, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("ExternalOAuthServerConfiguration"))
                settings.Add("ExternalOAuthServerConfiguration", SystemSettingsService.ConvertForOutput(ExternalOAuthServerConfiguration, SystemSettingValueType.Json, typeof(ExternalOAuthServerConfiguration), false));

            if (configuredSystemSettings.Contains("InitializationScriptDatabaseVersion"))
                settings.Add("InitializationScriptDatabaseVersion", SystemSettingsService.ConvertForOutput(InitializationScriptDatabaseVersion, SystemSettingValueType.Integer, null, false));

            // Secret strings such as this are passed as plain String values. No Secret flag is
            // passed, so any difference in their output comes from the last ConvertForOutput
            // argument.
            if (configuredSystemSettings.Contains("LDAPConnectionString"))
                settings.Add("LDAPConnectionString", SystemSettingsService.ConvertForOutput(LDAPConnectionString, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("LDAPServerPassword"))
                settings.Add("LDAPServerPassword", SystemSettingsService.ConvertForOutput(LDAPServerPassword, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("LDAPServerUserName"))
                settings.Add("LDAPServerUserName", SystemSettingsService.ConvertForOutput(LDAPServerUserName, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("LDAPUserFilter"))
                settings.Add("LDAPUserFilter", SystemSettingsService.ConvertForOutput(LDAPUserFilter, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("LDAPUserIdAttributeName"))
                settings.Add("LDAPUserIdAttributeName", SystemSettingsService.ConvertForOutput(LDAPUserIdAttributeName, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("LDAPUserSearchBase"))
                settings.Add("LDAPUserSearchBase", SystemSettingsService.ConvertForOutput(LDAPUserSearchBase, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("McpServerConfiguration"))
                settings.Add("McpServerConfiguration", SystemSettingsService.ConvertForOutput(McpServerConfiguration, SystemSettingValueType.Json, typeof(McpServerConfiguration), false));

            // MeaConnectionString is emitted under its own name. The derived flags
            // MeaConnectionEnabled and MeaMcpToolsEnabled are not settings and never appear.
            if (configuredSystemSettings.Contains("MeaConnectionString"))
                settings.Add("MeaConnectionString", SystemSettingsService.ConvertForOutput(MeaConnectionString, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("MinimumDatabaseVersion"))
                settings.Add("MinimumDatabaseVersion", SystemSettingsService.ConvertForOutput(MinimumDatabaseVersion, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("NumberOfParallelModelReaders"))
                settings.Add("NumberOfParallelModelReaders", SystemSettingsService.ConvertForOutput(NumberOfParallelModelReaders, SystemSettingValueType.Integer, null, false));

            // The API key is included here once configured, whichever source supplied it.
            if (configuredSystemSettings.Contains("OpenAIAPIKey"))
                settings.Add("OpenAIAPIKey", SystemSettingsService.ConvertForOutput(OpenAIAPIKey, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("OpenAIDefaultModelName"))
                settings.Add("OpenAIDefaultModelName", SystemSettingsService.ConvertForOutput(OpenAIDefaultModelName, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("OpenAIUrl"))
                settings.Add("OpenAIUrl", SystemSettingsService.ConvertForOutput(OpenAIUrl, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("QueryTimeout"))
                settings.Add("QueryTimeout", SystemSettingsService.ConvertForOutput(QueryTimeout, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("RedshiftConnectionString"))
                settings.Add("RedshiftConnectionString", SystemSettingsService.ConvertForOutput(RedshiftConnectionString, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SAMLEncryptionCertificate"))
                settings.Add("SAMLEncryptionCertificate", SystemSettingsService.ConvertForOutput(SAMLEncryptionCertificate, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SAMLGroupsAttribute"))
                settings.Add("SAMLGroupsAttribute", SystemSettingsService.ConvertForOutput(SAMLGroupsAttribute, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SAMLMetadataUrl"))
                settings.Add("SAMLMetadataUrl", SystemSettingsService.ConvertForOutput(SAMLMetadataUrl, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SAMLSigningCertificate"))
                settings.Add("SAMLSigningCertificate", SystemSettingsService.ConvertForOutput(SAMLSigningCertificate, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SAMLUserIdAttribute"))
                settings.Add("SAMLUserIdAttribute", SystemSettingsService.ConvertForOutput(SAMLUserIdAttribute, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SandboxDatabaseBulkCopyBatchSize"))
                settings.Add("SandboxDatabaseBulkCopyBatchSize", SystemSettingsService.ConvertForOutput(SandboxDatabaseBulkCopyBatchSize, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("SandboxDatabaseBulkCopyTimeout"))
                settings.Add("SandboxDatabaseBulkCopyTimeout", SystemSettingsService.ConvertForOutput(SandboxDatabaseBulkCopyTimeout, SystemSettingValueType.Integer, null, false));

            // The sandbox connection string is emitted as its raw configured value converted as a
            // String.
            if (configuredSystemSettings.Contains("SandboxDatabaseConnectionString"))
                settings.Add("SandboxDatabaseConnectionString", SystemSettingsService.ConvertForOutput(SandboxDatabaseConnectionString, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("ServiceProviderLocation"))
                settings.Add("ServiceProviderLocation", SystemSettingsService.ConvertForOutput(ServiceProviderLocation, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SessionIdleTimeout"))
                settings.Add("SessionIdleTimeout", SystemSettingsService.ConvertForOutput(SessionIdleTimeout, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("SessionMaximumDuration"))
                settings.Add("SessionMaximumDuration", SystemSettingsService.ConvertForOutput(SessionMaximumDuration, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("SmtpAuthenticationPassword"))
                settings.Add("SmtpAuthenticationPassword", SystemSettingsService.ConvertForOutput(SmtpAuthenticationPassword, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SmtpAuthenticationUsername"))
                settings.Add("SmtpAuthenticationUsername", SystemSettingsService.ConvertForOutput(SmtpAuthenticationUsername, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SmtpEnableSSL"))
                settings.Add("SmtpEnableSSL", SystemSettingsService.ConvertForOutput(SmtpEnableSSL, SystemSettingValueType.Boolean, null, false));

            if (configuredSystemSettings.Contains("SmtpFromAddress"))
                settings.Add("SmtpFromAddress", SystemSettingsService.ConvertForOutput(SmtpFromAddress, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SmtpPort"))
                settings.Add("SmtpPort", SystemSettingsService.ConvertForOutput(SmtpPort, SystemSettingValueType.Integer, null, false));

            if (configuredSystemSettings.Contains("SmtpServer"))
                settings.Add("SmtpServer", SystemSettingsService.ConvertForOutput(SmtpServer, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SnowflakeConnectionString"))
                settings.Add("SnowflakeConnectionString", SystemSettingsService.ConvertForOutput(SnowflakeConnectionString, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SparkConnectionString"))
                settings.Add("SparkConnectionString", SystemSettingsService.ConvertForOutput(SparkConnectionString, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("SqlServerConnectionString"))
                settings.Add("SqlServerConnectionString", SystemSettingsService.ConvertForOutput(SqlServerConnectionString, SystemSettingValueType.String, null, false));

            if (configuredSystemSettings.Contains("StartupModelLoadingMaxParallelism"))
                settings.Add("StartupModelLoadingMaxParallelism", SystemSettingsService.ConvertForOutput(StartupModelLoadingMaxParallelism, SystemSettingValueType.Integer, null, false));

            // Like the readable builder, this returns an empty dictionary when no name has been
            // marked configured.
            return settings;
        }

        /// <summary>
        /// Compares the input with each known name ignoring case, and on a match returns metadata
        /// carrying the canonical spelling. For example "smtpport" yields Name "SmtpPort",
        /// ReadWrite, Integer, null type, and true. A null or unknown name matches nothing and ends
        /// with null metadata and false. The search is a linear chain of comparisons.
        /// </summary>
        internal static bool TryGetSystemSettingMetadata(string name, out SystemSettingMetadata metadata)
        {
            // string.Equals with a null first argument returns false here, so a null name reaches
            // the final false return.
            if (string.Equals(name, "AIAgentDefaultModelName", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("AIAgentDefaultModelName", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "AllowExternalDatasources", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("AllowExternalDatasources", SystemSettingAccess.ReadWrite, SystemSettingValueType.Boolean, null);

                return true;
            }

            if (string.Equals(name, "AllowNonTemporaryETLTargetTable", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("AllowNonTemporaryETLTargetTable", SystemSettingAccess.ReadWrite, SystemSettingValueType.Boolean, null);

                return true;
            }

            if (string.Equals(name, "ApiRestrictedSettings", StringComparison.OrdinalIgnoreCase))
            {
                // ReadOnly without Secret: the only such name in the table, and it matches the
                // property attribute.
                metadata = new SystemSettingMetadata("ApiRestrictedSettings", SystemSettingAccess.ReadOnly, SystemSettingValueType.Json, null);

                return true;
            }

            if (string.Equals(name, "AuthenticationMethod", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("AuthenticationMethod", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "BuiltInOAuthServerConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                // The three JSON settings with typed content carry their type here. Other Json
                // settings pass null.
                metadata = new SystemSettingMetadata("BuiltInOAuthServerConfiguration", SystemSettingAccess.ReadWrite, SystemSettingValueType.Json, typeof(BuiltInOAuthServerConfiguration));

                return true;
            }

            if (string.Equals(name, "CacheOnlyPrimaryKeysForFilters", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("CacheOnlyPrimaryKeysForFilters", SystemSettingAccess.ReadWrite, SystemSettingValueType.Boolean, null);

                return true;
            }

            if (string.Equals(name, "ContentTranslations", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("ContentTranslations", SystemSettingAccess.ReadWrite, SystemSettingValueType.Json, null);

                return true;
            }

            if (string.Equals(name, "DatabaseAvailabilityMode", StringComparison.OrdinalIgnoreCase))
            {
                // ReadOnly combined with Secret. The Secret flag is what keeps each such name out
                // of the readable dictionary.
                metadata = new SystemSettingMetadata("DatabaseAvailabilityMode", SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "DatabaseBulkCopyBatchSize", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DatabaseBulkCopyBatchSize", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "DatabaseBulkCopyTimeout", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DatabaseBulkCopyTimeout", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "DatabaseId", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DatabaseId", SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "DatabaseVersion", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DatabaseVersion", SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "DefaultColorPalette", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DefaultColorPalette", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "DefaultCortexAgentsModelName", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DefaultCortexAgentsModelName", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "DefaultDataSource", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DefaultDataSource", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "DefaultDateFormat", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DefaultDateFormat", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "DefaultFirstDayOfWeek", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DefaultFirstDayOfWeek", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "DefaultUiLanguage", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DefaultUiLanguage", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "DefaultUse12HourClock", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DefaultUse12HourClock", SystemSettingAccess.ReadWrite, SystemSettingValueType.Boolean, null);

                return true;
            }

            if (string.Equals(name, "DeleteModelsInRecycleBinOnStartup", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("DeleteModelsInRecycleBinOnStartup", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "ExternalOAuthServerConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("ExternalOAuthServerConfiguration", SystemSettingAccess.ReadWrite, SystemSettingValueType.Json, typeof(ExternalOAuthServerConfiguration));

                return true;
            }

            if (string.Equals(name, "InitializationScriptDatabaseVersion", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("InitializationScriptDatabaseVersion", SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "LDAPConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                // Secret alone, with no ReadWrite flag. This matches the SystemSetting(Secret)
                // attribute on the property.
                metadata = new SystemSettingMetadata("LDAPConnectionString", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "LDAPServerPassword", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("LDAPServerPassword", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "LDAPServerUserName", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("LDAPServerUserName", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "LDAPUserFilter", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("LDAPUserFilter", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "LDAPUserIdAttributeName", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("LDAPUserIdAttributeName", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "LDAPUserSearchBase", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("LDAPUserSearchBase", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "McpServerConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("McpServerConfiguration", SystemSettingAccess.ReadWrite, SystemSettingValueType.Json, typeof(McpServerConfiguration));

                return true;
            }

            // Its derived MeaConnectionEnabled flag has no entry, so looking that name up returns
            // false.
            if (string.Equals(name, "MeaConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("MeaConnectionString", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "MinimumDatabaseVersion", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("MinimumDatabaseVersion", SystemSettingAccess.ReadOnly | SystemSettingAccess.Secret, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "NumberOfParallelModelReaders", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("NumberOfParallelModelReaders", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "OpenAIAPIKey", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("OpenAIAPIKey", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "OpenAIDefaultModelName", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("OpenAIDefaultModelName", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "OpenAIUrl", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("OpenAIUrl", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "QueryTimeout", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("QueryTimeout", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "RedshiftConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("RedshiftConnectionString", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SAMLEncryptionCertificate", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SAMLEncryptionCertificate", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SAMLGroupsAttribute", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SAMLGroupsAttribute", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SAMLMetadataUrl", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SAMLMetadataUrl", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SAMLSigningCertificate", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SAMLSigningCertificate", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SAMLUserIdAttribute", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SAMLUserIdAttribute", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SandboxDatabaseBulkCopyBatchSize", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SandboxDatabaseBulkCopyBatchSize", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "SandboxDatabaseBulkCopyTimeout", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SandboxDatabaseBulkCopyTimeout", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "SandboxDatabaseConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SandboxDatabaseConnectionString", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "ServiceProviderLocation", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("ServiceProviderLocation", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SessionIdleTimeout", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SessionIdleTimeout", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "SessionMaximumDuration", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SessionMaximumDuration", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "SmtpAuthenticationPassword", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SmtpAuthenticationPassword", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SmtpAuthenticationUsername", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SmtpAuthenticationUsername", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SmtpEnableSSL", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SmtpEnableSSL", SystemSettingAccess.ReadWrite, SystemSettingValueType.Boolean, null);

                return true;
            }

            if (string.Equals(name, "SmtpFromAddress", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SmtpFromAddress", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SmtpPort", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SmtpPort", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            if (string.Equals(name, "SmtpServer", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SmtpServer", SystemSettingAccess.ReadWrite, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SnowflakeConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SnowflakeConnectionString", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SparkConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SparkConnectionString", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "SqlServerConnectionString", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("SqlServerConnectionString", SystemSettingAccess.Secret, SystemSettingValueType.String, null);

                return true;
            }

            if (string.Equals(name, "StartupModelLoadingMaxParallelism", StringComparison.OrdinalIgnoreCase))
            {
                metadata = new SystemSettingMetadata("StartupModelLoadingMaxParallelism", SystemSettingAccess.ReadWrite, SystemSettingValueType.Integer, null);

                return true;
            }

            // Reached for any name not listed above, including computed properties such as
            // ServiceSchemeAndHost and the enabled flags.
            metadata = null;

            return false;
        }
    }
}
