/*
 * Overlays settings from QPRPA_-prefixed process environment variables onto a CoreSettings object
 * and returns that object. LoadCoreSettings takes an optional existing CoreSettings and walks a
 * fixed list of variables one after another. When a variable holds a usable value, the method
 * assigns the matching property, then calls MarkSystemSettingConfigured and then
 * MarkSystemSettingEnvironmentOverridden with that property's name. Text settings are copied
 * as-is, integer settings go through int.TryParse, and flag settings accept true/false, Yes/No or
 * an integer. A parsed value that fails is written to Selvano.Utils.Log and leaves its property
 * unchanged, so one bad variable never stops the rest from loading.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Properties
{
    /// <summary>
    /// Provides CoreSettings loaded from environment variables
    /// </summary>
    public class EnvironmentCoreSettingsProvider : ICoreSettingsProvider<CoreSettings>
    {
        /// <summary>
        /// Loads CoreSettings from environment variables
        /// </summary>
        /// <param name="initialSettings">Optional initial settings to populate</param>
        /// <returns>CoreSettings instance populated from environment variables</returns>
        public CoreSettings LoadCoreSettings(CoreSettings initialSettings = null)
        {
            // When a caller passes settings, that same instance is filled in and returned, so
            // values loaded earlier survive unless a variable below replaces them. With null, a
            // fresh CoreSettings is used, and every property not named by a set variable keeps
            // whatever the CoreSettings constructor gives it.
            var settings = initialSettings ?? new CoreSettings();

            // Load environment variables and override Properties if they exist
            var apirs = Environment.GetEnvironmentVariable("QPRPA_API_RESTRICTED_SETTINGS");
            // Text settings are taken only when the variable is set and non-empty. An unset or
            // empty variable is skipped silently: the property keeps its earlier value, neither
            // mark method is called and nothing is logged. Whitespace-only text such as " " is not
            // empty, so it is stored as given.
            if (apirs != null && !string.IsNullOrEmpty(apirs))
            { 
                settings.ApiRestrictedSettings = apirs;
                // Both marks receive the property name through nameof, so the key stays equal to
                // the property name if the property is renamed. Every block below calls them in
                // this same order, right after the assignment, and only when a value was actually
                // applied.
                settings.MarkSystemSettingConfigured(nameof(settings.ApiRestrictedSettings));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.ApiRestrictedSettings));
            }

            // Same text pattern as above: a non-empty value replaces DefaultDataSource verbatim,
            // with no trimming and no check of its content.
            var dds = Environment.GetEnvironmentVariable("QPRPA_DEFAULT_DATA_SOURCE");
            if (dds != null && !string.IsNullOrEmpty(dds))
            { 
                settings.DefaultDataSource = dds;
                settings.MarkSystemSettingConfigured(nameof(settings.DefaultDataSource));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DefaultDataSource));
            }

            var sito = Environment.GetEnvironmentVariable("QPRPA_SESSION_IDLE_TIMEOUT");
            // Integer settings separate the unset case from the bad case. Null means the variable
            // is absent and nothing happens. An empty string, or a value int.TryParse rejects,
            // falls to the else branch and is logged, leaving SessionIdleTimeout unchanged.
            if (sito != null)
            {
                // int.TryParse here uses integer number styles with the current culture, so
                // surrounding whitespace and a leading sign are accepted: " 30 " gives 30 and "-5"
                // gives -5. Decimals like "1.5", group separators like "1,000" and values beyond
                // Int32 range such as "2147483648" fail and are logged. No range check follows, so
                // zero or negative values are stored as parsed.
                if (!string.IsNullOrEmpty(sito) && int.TryParse(sito, out int parsedSessionIdleTimeout))
                {
                    settings.SessionIdleTimeout = parsedSessionIdleTimeout;
                    settings.MarkSystemSettingConfigured(nameof(settings.SessionIdleTimeout));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SessionIdleTimeout));
                }
                else
                {
                    // Logging is the only reaction to a bad value. No exception is thrown, and the
                    // method continues with the next variable. The raw text is included in the
                    // message, so it shows exactly what failed to parse.
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid SessionIdleTimeout value: {sito}");
                }
            }

            // The SMTP text settings (server, username, password, from address) each stand alone:
            // setting one neither requires nor checks the others.
            var ss = Environment.GetEnvironmentVariable("QPRPA_SMTP_SERVER");
            if (ss != null && !string.IsNullOrEmpty(ss))
            { 
                settings.SmtpServer = ss;
                settings.MarkSystemSettingConfigured(nameof(settings.SmtpServer));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SmtpServer));
            }

            // The port is any Int32 that int.TryParse accepts. A value such as "70000" or "0" is
            // stored unchanged, because no port range is enforced here.
            var sp = Environment.GetEnvironmentVariable("QPRPA_SMTP_PORT");
            if (sp != null)
            {
                if (!string.IsNullOrEmpty(sp) && int.TryParse(sp, out int parsedSmtpPort))
                { 
                    settings.SmtpPort = parsedSmtpPort;
                    settings.MarkSystemSettingConfigured(nameof(settings.SmtpPort));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SmtpPort));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid SmtpPort value: {sp}");
                }
            }

            var sau = Environment.GetEnvironmentVariable("QPRPA_SMTP_AUTHENTICATION_USERNAME");
            if (sau != null && !string.IsNullOrEmpty(sau))
            { 
                settings.SmtpAuthenticationUsername = sau;
                settings.MarkSystemSettingConfigured(nameof(settings.SmtpAuthenticationUsername));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SmtpAuthenticationUsername));
            }

            // Text values never reach a log branch, so a set password is only assigned and marked
            // and is never written to the log by this method.
            var sap = Environment.GetEnvironmentVariable("QPRPA_SMTP_AUTHENTICATION_PASSWORD");
            if (sap != null && !string.IsNullOrEmpty(sap))
            { 
                settings.SmtpAuthenticationPassword = sap;
                settings.MarkSystemSettingConfigured(nameof(settings.SmtpAuthenticationPassword));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SmtpAuthenticationPassword));
            }

            // Flag settings use the same null/empty/invalid split as the integer blocks, but
            // accept several spellings, tried in the order of the condition below.
            var se = Environment.GetEnvironmentVariable("QPRPA_SMTP_ENABLE_SSL");
            if (se != null)
            {
                // The alternatives are tried left to right and stop at the first success.
                // bool.TryParse comes first and accepts "true" or "false" in any case; it also
                // always assigns parsedEnableSSL, which is what lets the later branches use that
                // variable at all. Next, "Yes" or "No" in any case, compared whole with no
                // trimming, set the flag through an assignment whose comparison is always true.
                // Last, an integer sets the flag to whether it is non-zero, again inside an
                // always-true comparison. For example, "0" gives false, "2" gives true, and "Y" or
                // "on" are logged.
                if (!string.IsNullOrEmpty(se) && (bool.TryParse(se, out bool parsedEnableSSL) || 
                    (string.Equals(se, "Yes", StringComparison.OrdinalIgnoreCase) && (parsedEnableSSL = true) == true) ||
                    (string.Equals(se, "No", StringComparison.OrdinalIgnoreCase) && (parsedEnableSSL = false) == false) ||
                    (int.TryParse(se, out int parsedEnableSSLInt) && (parsedEnableSSL = parsedEnableSSLInt != 0) == (parsedEnableSSLInt != 0))))
                { 
                    // Reached only when one alternative matched, so parsedEnableSSL holds that
                    // alternative's result. A failed bool.TryParse leaves false first, which the
                    // Yes or integer branch then overwrites.
                    settings.SmtpEnableSSL = parsedEnableSSL;
                    settings.MarkSystemSettingConfigured(nameof(settings.SmtpEnableSSL));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SmtpEnableSSL));
                }
                else
                {
                    // Reached for an empty value or for one matching none of the four forms.
                    // SmtpEnableSSL keeps its earlier value.
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid SmtpEnableSSL value: {se}");
                }
            }

            var sfa = Environment.GetEnvironmentVariable("QPRPA_SMTP_FROM_ADDRESS");
            if (sfa != null && !string.IsNullOrEmpty(sfa))
            { 
                settings.SmtpFromAddress = sfa;
                settings.MarkSystemSettingConfigured(nameof(settings.SmtpFromAddress));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SmtpFromAddress));
            }

            // Though the name reads like a switch, this setting is parsed as an integer and not
            // with the flag rules. "1" or "0" are accepted, while "true" or "Yes" fail
            // int.TryParse and are only logged.
            var dmir = Environment.GetEnvironmentVariable("QPRPA_DELETE_MODELS_IN_RECYCLE_BIN_ON_STARTUP");
            if (dmir != null)
            {
                if (!string.IsNullOrEmpty(dmir) && int.TryParse(dmir, out int parsedDeleteModelsInRecycleBinOnStartup))
                { 
                    settings.DeleteModelsInRecycleBinOnStartup = parsedDeleteModelsInRecycleBinOnStartup;
                    settings.MarkSystemSettingConfigured(nameof(settings.DeleteModelsInRecycleBinOnStartup));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DeleteModelsInRecycleBinOnStartup));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid DeleteModelsInRecycleBinOnStartup value: {dmir}");
                }
            }

            // Connection strings are passed through whole; nothing here splits or checks their
            // parts.
            var sdacs = Environment.GetEnvironmentVariable("QPRPA_SANDBOX_DATABASE_CONNECTION_STRING");
            if (sdacs != null && !string.IsNullOrEmpty(sdacs))
            { 
                settings.SandboxDatabaseConnectionString = sdacs;
                settings.MarkSystemSettingConfigured(nameof(settings.SandboxDatabaseConnectionString));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SandboxDatabaseConnectionString));
            }

            // Locale-related defaults follow. Language and date format are free text, first day of
            // week is an integer, and the clock setting uses the flag rules.
            var dul = Environment.GetEnvironmentVariable("QPRPA_DEFAULT_UI_LANGUAGE");
            if (dul != null && !string.IsNullOrEmpty(dul))
            { 
                settings.DefaultUiLanguage = dul;
                settings.MarkSystemSettingConfigured(nameof(settings.DefaultUiLanguage));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DefaultUiLanguage));
            }

            var ddf = Environment.GetEnvironmentVariable("QPRPA_DEFAULT_DATE_FORMAT");
            if (ddf != null && !string.IsNullOrEmpty(ddf))
            { 
                settings.DefaultDateFormat = ddf;
                settings.MarkSystemSettingConfigured(nameof(settings.DefaultDateFormat));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DefaultDateFormat));
            }

            // Any integer is kept, so a value outside a weekday range, such as 9 or -1, is stored
            // as given.
            var ddfow = Environment.GetEnvironmentVariable("QPRPA_DEFAULT_FIRST_DAY_OF_WEEK");
            if (ddfow != null)
            {
                if (!string.IsNullOrEmpty(ddfow) && int.TryParse(ddfow, out int parsedDefaultFirstDayOfWeek))
                { 
                    settings.DefaultFirstDayOfWeek = parsedDefaultFirstDayOfWeek;
                    settings.MarkSystemSettingConfigured(nameof(settings.DefaultFirstDayOfWeek));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DefaultFirstDayOfWeek));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid DefaultFirstDayOfWeek value: {ddfow}");
                }
            }

            // Same four accepted forms as SmtpEnableSSL. "TRUE", "yes" or "1" give true; "false",
            // "No" or "0" give false; "maybe" is logged, and DefaultUse12HourClock is left alone.
            var dutc = Environment.GetEnvironmentVariable("QPRPA_DEFAULT_USE_12_HOUR_CLOCK");
            if (dutc != null)
            {
                if (!string.IsNullOrEmpty(dutc) && (bool.TryParse(dutc, out bool parsedUse12HourClock) || 
                    (string.Equals(dutc, "Yes", StringComparison.OrdinalIgnoreCase) && (parsedUse12HourClock = true) == true) ||
                    (string.Equals(dutc, "No", StringComparison.OrdinalIgnoreCase) && (parsedUse12HourClock = false) == false) ||
                    (int.TryParse(dutc, out int parsedUse12HourClockInt) && (parsedUse12HourClock = parsedUse12HourClockInt != 0) == (parsedUse12HourClockInt != 0))))
                { 
                    settings.DefaultUse12HourClock = parsedUse12HourClock;
                    settings.MarkSystemSettingConfigured(nameof(settings.DefaultUse12HourClock));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DefaultUse12HourClock));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid DefaultUse12HourClock value: {dutc}");
                }
            }

            // Another free-text setting, applied only when non-empty.
            var dcp = Environment.GetEnvironmentVariable("QPRPA_DEFAULT_COLOR_PALETTE");
            if (dcp != null && !string.IsNullOrEmpty(dcp))
            { 
                settings.DefaultColorPalette = dcp;
                settings.MarkSystemSettingConfigured(nameof(settings.DefaultColorPalette));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DefaultColorPalette));
            }

            var spl = Environment.GetEnvironmentVariable("QPRPA_SERVICE_PROVIDER_LOCATION");
            if (spl != null && !string.IsNullOrEmpty(spl))
            { 
                settings.ServiceProviderLocation = spl;
                settings.MarkSystemSettingConfigured(nameof(settings.ServiceProviderLocation));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.ServiceProviderLocation));
            }

            // The SAML settings below are independent text values. A certificate or metadata URL
            // is stored as the raw string, with no decoding or fetching here.
            var suia = Environment.GetEnvironmentVariable("QPRPA_SAML_USER_ID_ATTRIBUTE");
            if (suia != null && !string.IsNullOrEmpty(suia))
            { 
                settings.SAMLUserIdAttribute = suia;
                settings.MarkSystemSettingConfigured(nameof(settings.SAMLUserIdAttribute));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SAMLUserIdAttribute));
            }

            var sga = Environment.GetEnvironmentVariable("QPRPA_SAML_GROUPS_ATTRIBUTE");
            if (sga != null && !string.IsNullOrEmpty(sga))
            { 
                settings.SAMLGroupsAttribute = sga;
                settings.MarkSystemSettingConfigured(nameof(settings.SAMLGroupsAttribute));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SAMLGroupsAttribute));
            }

            var sma = Environment.GetEnvironmentVariable("QPRPA_SAML_METADATA_URL");
            if (sma != null && !string.IsNullOrEmpty(sma))
            { 
                settings.SAMLMetadataUrl = sma;
                settings.MarkSystemSettingConfigured(nameof(settings.SAMLMetadataUrl));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SAMLMetadataUrl));
            }

            var ssc = Environment.GetEnvironmentVariable("QPRPA_SAML_SIGNING_CERTIFICATE");
            if (ssc != null && !string.IsNullOrEmpty(ssc))
            { 
                settings.SAMLSigningCertificate = ssc;
                settings.MarkSystemSettingConfigured(nameof(settings.SAMLSigningCertificate));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SAMLSigningCertificate));
            }

            var sec = Environment.GetEnvironmentVariable("QPRPA_SAML_ENCRYPTION_CERTIFICATE");
            if (sec != null && !string.IsNullOrEmpty(sec))
            { 
                settings.SAMLEncryptionCertificate = sec;
                settings.MarkSystemSettingConfigured(nameof(settings.SAMLEncryptionCertificate));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SAMLEncryptionCertificate));
            }

            // Parsed as an integer like SessionIdleTimeout. The two session values load
            // independently, and nothing here compares one against the other.
            var smd = Environment.GetEnvironmentVariable("QPRPA_SESSION_MAXIMUM_DURATION");
            if (smd != null)
            {
                if (!string.IsNullOrEmpty(smd) && int.TryParse(smd, out int parsedSessionMaximumDuration))
                { 
                    settings.SessionMaximumDuration = parsedSessionMaximumDuration;
                    settings.MarkSystemSettingConfigured(nameof(settings.SessionMaximumDuration));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SessionMaximumDuration));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid SessionMaximumDuration value: {smd}");
                }
            }

            // The bulk copy timeout and batch size each parse on their own, so a bad batch size is
            // logged without undoing a timeout that was already applied.
            var dbct = Environment.GetEnvironmentVariable("QPRPA_DATABASE_BULK_COPY_TIMEOUT");
            if (dbct != null)
            {
                if (!string.IsNullOrEmpty(dbct) && int.TryParse(dbct, out int parsedDatabaseBulkCopyTimeout))
                { 
                    settings.DatabaseBulkCopyTimeout = parsedDatabaseBulkCopyTimeout;
                    settings.MarkSystemSettingConfigured(nameof(settings.DatabaseBulkCopyTimeout));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DatabaseBulkCopyTimeout));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid DatabaseBulkCopyTimeout value: {dbct}");
                }
            }

            var dbcbs = Environment.GetEnvironmentVariable("QPRPA_DATABASE_BULK_COPY_BATCH_SIZE");
            if (dbcbs != null)
            {
                if (!string.IsNullOrEmpty(dbcbs) && int.TryParse(dbcbs, out int parsedDatabaseBulkCopyBatchSize))
                { 
                    settings.DatabaseBulkCopyBatchSize = parsedDatabaseBulkCopyBatchSize;
                    settings.MarkSystemSettingConfigured(nameof(settings.DatabaseBulkCopyBatchSize));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DatabaseBulkCopyBatchSize));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid DatabaseBulkCopyBatchSize value: {dbcbs}");
                }
            }

            // Parallelism counts are stored as parsed; a value of 0 or a negative number is not
            // rejected here.
            var smlmp = Environment.GetEnvironmentVariable("QPRPA_STARTUP_MODEL_LOADING_MAX_PARALLELISM");
            if (smlmp != null)
            {
                if (!string.IsNullOrEmpty(smlmp) && int.TryParse(smlmp, out int parsedStartupModelLoadingMaxParallelism))
                {
                    settings.StartupModelLoadingMaxParallelism = parsedStartupModelLoadingMaxParallelism;
                    settings.MarkSystemSettingConfigured(nameof(settings.StartupModelLoadingMaxParallelism));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.StartupModelLoadingMaxParallelism));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid StartupModelLoadingMaxParallelism value: {smlmp}");
                }
            }

            var npmr = Environment.GetEnvironmentVariable("QPRPA_NUMBER_OF_PARALLEL_MODEL_READERS");
            if (npmr != null)
            {
                if (!string.IsNullOrEmpty(npmr) && int.TryParse(npmr, out int parsedNumberOfParallelModelReaders))
                {
                    settings.NumberOfParallelModelReaders = parsedNumberOfParallelModelReaders;
                    settings.MarkSystemSettingConfigured(nameof(settings.NumberOfParallelModelReaders));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.NumberOfParallelModelReaders));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid NumberOfParallelModelReaders value: {npmr}");
                }
            }

            // Sandbox bulk copy values are separate properties from the non-sandbox pair above.
            // Setting one pair does not fill in the other.
            var sdbct = Environment.GetEnvironmentVariable("QPRPA_SANDBOX_DATABASE_BULK_COPY_TIMEOUT");
            if (sdbct != null)
            {
                if (!string.IsNullOrEmpty(sdbct) && int.TryParse(sdbct, out int parsedSandboxDatabaseBulkCopyTimeout))
                { 
                    settings.SandboxDatabaseBulkCopyTimeout = parsedSandboxDatabaseBulkCopyTimeout;
                    settings.MarkSystemSettingConfigured(nameof(settings.SandboxDatabaseBulkCopyTimeout));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SandboxDatabaseBulkCopyTimeout));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid SandboxDatabaseBulkCopyTimeout value: {sdbct}");
                }
            }

            var sdbcbs = Environment.GetEnvironmentVariable("QPRPA_SANDBOX_DATABASE_BULK_COPY_BATCH_SIZE");
            if (sdbcbs != null)
            {
                if (!string.IsNullOrEmpty(sdbcbs) && int.TryParse(sdbcbs, out int parsedSandboxDatabaseBulkCopyBatchSize))
                { 
                    settings.SandboxDatabaseBulkCopyBatchSize = parsedSandboxDatabaseBulkCopyBatchSize;
                    settings.MarkSystemSettingConfigured(nameof(settings.SandboxDatabaseBulkCopyBatchSize));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SandboxDatabaseBulkCopyBatchSize));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid SandboxDatabaseBulkCopyBatchSize value: {sdbcbs}");
                }
            }

            // Flag rules as for SmtpEnableSSL: "1" and "Yes" both enable it. An empty variable is
            // logged here, not treated as false.
            var antetv = Environment.GetEnvironmentVariable("QPRPA_ALLOW_NON_TEMPORARY_ETL_TARGET_TABLE");
            if (antetv != null)
            {
                if (!string.IsNullOrEmpty(antetv) && (bool.TryParse(antetv, out bool parsedAllowNonTemporaryETLTargetTable) || 
                    (string.Equals(antetv, "Yes", StringComparison.OrdinalIgnoreCase) && (parsedAllowNonTemporaryETLTargetTable = true) == true) ||
                    (string.Equals(antetv, "No", StringComparison.OrdinalIgnoreCase) && (parsedAllowNonTemporaryETLTargetTable = false) == false) ||
                    (int.TryParse(antetv, out int parsedAllowNonTemporaryETLTargetTableInt) && (parsedAllowNonTemporaryETLTargetTable = parsedAllowNonTemporaryETLTargetTableInt != 0) == (parsedAllowNonTemporaryETLTargetTableInt != 0))))
                { 
                    settings.AllowNonTemporaryETLTargetTable = parsedAllowNonTemporaryETLTargetTable;
                    settings.MarkSystemSettingConfigured(nameof(settings.AllowNonTemporaryETLTargetTable));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.AllowNonTemporaryETLTargetTable));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid AllowNonTemporaryETLTargetTable value: {antetv}");
                }
            }

            // A variable set to "false" or "0" is applied and marked just like "true", so an
            // explicit false also counts as configured and environment-overridden.
            var endsv = Environment.GetEnvironmentVariable("QPRPA_ALLOW_EXTERNAL_DATASOURCES");
            if (endsv != null)
            {
                if (!string.IsNullOrEmpty(endsv) && (bool.TryParse(endsv, out bool parsedAllowExternalDatasources) || 
                    (string.Equals(endsv, "Yes", StringComparison.OrdinalIgnoreCase) && (parsedAllowExternalDatasources = true) == true) ||
                    (string.Equals(endsv, "No", StringComparison.OrdinalIgnoreCase) && (parsedAllowExternalDatasources = false) == false) ||
                    (int.TryParse(endsv, out int parsedAllowExternalDatasourcesInt) && (parsedAllowExternalDatasources = parsedAllowExternalDatasourcesInt != 0) == (parsedAllowExternalDatasourcesInt != 0))))
                { 
                    settings.AllowExternalDatasources = parsedAllowExternalDatasources;
                    settings.MarkSystemSettingConfigured(nameof(settings.AllowExternalDatasources));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.AllowExternalDatasources));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid AllowExternalDatasources value: {endsv}");
                }
            }

            // Only a numeric code is accepted. A textual method name fails int.TryParse and is
            // logged, keeping the earlier AuthenticationMethod.
            var am = Environment.GetEnvironmentVariable("QPRPA_AUTHENTICATION_METHOD");
            if (am != null)
            {
                if (!string.IsNullOrEmpty(am) && int.TryParse(am, out int parsedAuthenticationMethod))
                { 
                    settings.AuthenticationMethod = parsedAuthenticationMethod;
                    settings.MarkSystemSettingConfigured(nameof(settings.AuthenticationMethod));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.AuthenticationMethod));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid AuthenticationMethod value: {am}");
                }
            }

            // LDAP settings follow as plain text values. None of them is gated on
            // AuthenticationMethod, so they are applied whichever method was loaded.
            var lcs = Environment.GetEnvironmentVariable("QPRPA_LDAP_CONNECTION_STRING");
            if (lcs != null && !string.IsNullOrEmpty(lcs))
            { 
                settings.LDAPConnectionString = lcs;
                settings.MarkSystemSettingConfigured(nameof(settings.LDAPConnectionString));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.LDAPConnectionString));
            }

            var luf = Environment.GetEnvironmentVariable("QPRPA_LDAP_USER_FILTER");
            if (luf != null && !string.IsNullOrEmpty(luf))
            { 
                settings.LDAPUserFilter = luf;
                settings.MarkSystemSettingConfigured(nameof(settings.LDAPUserFilter));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.LDAPUserFilter));
            }

            var lusb = Environment.GetEnvironmentVariable("QPRPA_LDAP_USER_SEARCH_BASE");
            if (lusb != null && !string.IsNullOrEmpty(lusb))
            { 
                settings.LDAPUserSearchBase = lusb;
                settings.MarkSystemSettingConfigured(nameof(settings.LDAPUserSearchBase));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.LDAPUserSearchBase));
            }

            var luian = Environment.GetEnvironmentVariable("QPRPA_LDAP_USER_ID_ATTRIBUTE_NAME");
            if (luian != null && !string.IsNullOrEmpty(luian))
            { 
                settings.LDAPUserIdAttributeName = luian;
                settings.MarkSystemSettingConfigured(nameof(settings.LDAPUserIdAttributeName));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.LDAPUserIdAttributeName));
            }

            var lsun = Environment.GetEnvironmentVariable("QPRPA_LDAP_SERVER_USER_NAME");
            if (lsun != null && !string.IsNullOrEmpty(lsun))
            { 
                settings.LDAPServerUserName = lsun;
                settings.MarkSystemSettingConfigured(nameof(settings.LDAPServerUserName));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.LDAPServerUserName));
            }

            var lsp = Environment.GetEnvironmentVariable("QPRPA_LDAP_SERVER_PASSWORD");
            if (lsp != null && !string.IsNullOrEmpty(lsp))
            { 
                settings.LDAPServerPassword = lsp;
                settings.MarkSystemSettingConfigured(nameof(settings.LDAPServerPassword));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.LDAPServerPassword));
            }

            // The per-platform connection strings below are independent of each other and of
            // SandboxDatabaseConnectionString. Each is set only from its own variable.
            var rsc = Environment.GetEnvironmentVariable("QPRPA_REDSHIFT_CONNECTION_STRING");
            if (rsc != null && !string.IsNullOrEmpty(rsc))
            { 
                settings.RedshiftConnectionString = rsc;
                settings.MarkSystemSettingConfigured(nameof(settings.RedshiftConnectionString));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.RedshiftConnectionString));
            }

            var sfcs = Environment.GetEnvironmentVariable("QPRPA_SNOWFLAKE_CONNECTION_STRING");
            if (sfcs != null && !string.IsNullOrEmpty(sfcs))
            { 
                settings.SnowflakeConnectionString = sfcs;
                settings.MarkSystemSettingConfigured(nameof(settings.SnowflakeConnectionString));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SnowflakeConnectionString));
            }

            var scss = Environment.GetEnvironmentVariable("QPRPA_SPARK_CONNECTION_STRING");
            if (scss != null && !string.IsNullOrEmpty(scss))
            { 
                settings.SparkConnectionString = scss;
                settings.MarkSystemSettingConfigured(nameof(settings.SparkConnectionString));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SparkConnectionString));
            }

            var ssscs = Environment.GetEnvironmentVariable("QPRPA_SQL_SERVER_CONNECTION_STRING");
            if (ssscs != null && !string.IsNullOrEmpty(ssscs))
            { 
                settings.SqlServerConnectionString = ssscs;
                settings.MarkSystemSettingConfigured(nameof(settings.SqlServerConnectionString));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.SqlServerConnectionString));
            }

            var mcs = Environment.GetEnvironmentVariable("QPRPA_MEA_CONNECTION_STRING");
            if (mcs != null && !string.IsNullOrEmpty(mcs))
            { 
                settings.MeaConnectionString = mcs;
                settings.MarkSystemSettingConfigured(nameof(settings.MeaConnectionString));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.MeaConnectionString));
            }

            // Integer like the other timeouts; "30s" or "30.0" fail int.TryParse and are logged.
            var qt = Environment.GetEnvironmentVariable("QPRPA_QUERY_TIMEOUT");
            if (qt != null)
            {
                if (!string.IsNullOrEmpty(qt) && int.TryParse(qt, out int parsedQueryTimeout))
                { 
                    settings.QueryTimeout = parsedQueryTimeout;
                    settings.MarkSystemSettingConfigured(nameof(settings.QueryTimeout));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.QueryTimeout));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid QueryTimeout value: {qt}");
                }
            }

            // Key and URL text are stored verbatim. As with all text settings, whitespace around
            // the value is kept.
            var oakv = Environment.GetEnvironmentVariable("QPRPA_OPENAI_API_KEY");
            if (oakv != null && !string.IsNullOrEmpty(oakv))
            { 
                settings.OpenAIAPIKey = oakv;
                settings.MarkSystemSettingConfigured(nameof(settings.OpenAIAPIKey));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.OpenAIAPIKey));
            }

            var ouv = Environment.GetEnvironmentVariable("QPRPA_OPEN_AI_URL");
            if (ouv != null && !string.IsNullOrEmpty(ouv))
            { 
                settings.OpenAIUrl = ouv;
                settings.MarkSystemSettingConfigured(nameof(settings.OpenAIUrl));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.OpenAIUrl));
            }

            // Each of the three default model name settings reads only its own variable; none
            // falls back to another when its variable is absent.
            var odmn = Environment.GetEnvironmentVariable("QPRPA_OPENAI_DEFAULT_MODEL_NAME");
            if (odmn != null && !string.IsNullOrEmpty(odmn))
            { 
                settings.OpenAIDefaultModelName = odmn;
                settings.MarkSystemSettingConfigured(nameof(settings.OpenAIDefaultModelName));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.OpenAIDefaultModelName));
            }

            var aadmn = Environment.GetEnvironmentVariable("QPRPA_AI_AGENT_DEFAULT_MODEL_NAME");
            if (aadmn != null && !string.IsNullOrEmpty(aadmn))
            { 
                settings.AIAgentDefaultModelName = aadmn;
                settings.MarkSystemSettingConfigured(nameof(settings.AIAgentDefaultModelName));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.AIAgentDefaultModelName));
            }

            var dacamn = Environment.GetEnvironmentVariable("QPRPA_DEFAULT_CORTEX_AGENTS_MODEL_NAME");
            if (dacamn != null && !string.IsNullOrEmpty(dacamn))
            { 
                settings.DefaultCortexAgentsModelName = dacamn;
                settings.MarkSystemSettingConfigured(nameof(settings.DefaultCortexAgentsModelName));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.DefaultCortexAgentsModelName));
            }

            // Same flag rules as above; an unrecognised spelling is logged and the property keeps
            // its earlier value.
            var copkff = Environment.GetEnvironmentVariable("QPRPA_CACHE_ONLY_PRIMARY_KEYS_FOR_FILTERS");
            if (copkff != null)
            {
                if (!string.IsNullOrEmpty(copkff) && (bool.TryParse(copkff, out bool parsedCacheOnlyPrimaryKeysForFilters) || 
                    (string.Equals(copkff, "Yes", StringComparison.OrdinalIgnoreCase) && (parsedCacheOnlyPrimaryKeysForFilters = true) == true) ||
                    (string.Equals(copkff, "No", StringComparison.OrdinalIgnoreCase) && (parsedCacheOnlyPrimaryKeysForFilters = false) == false) ||
                    (int.TryParse(copkff, out int parsedCacheOnlyPrimaryKeysForFiltersInt) && (parsedCacheOnlyPrimaryKeysForFilters = parsedCacheOnlyPrimaryKeysForFiltersInt != 0) == (parsedCacheOnlyPrimaryKeysForFiltersInt != 0))))
                { 
                    settings.CacheOnlyPrimaryKeysForFilters = parsedCacheOnlyPrimaryKeysForFilters;
                    settings.MarkSystemSettingConfigured(nameof(settings.CacheOnlyPrimaryKeysForFilters));
                    settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.CacheOnlyPrimaryKeysForFilters));
                }
                else
                {
                    global::Selvano.Utils.Log.WriteLogEntry($"Invalid CacheOnlyPrimaryKeysForFilters value: {copkff}");
                }
            }

            // The OAuth and MCP server configuration values are kept as single strings. Any
            // structure inside them is not parsed here, so this method neither detects nor logs a
            // malformed value.
            var eoasc = Environment.GetEnvironmentVariable("QPRPA_EXTERNAL_O_AUTH_SERVER_CONFIGURATION");
            if (eoasc != null && !string.IsNullOrEmpty(eoasc))
            { 
                settings.ExternalOAuthServerConfiguration = eoasc;
                settings.MarkSystemSettingConfigured(nameof(settings.ExternalOAuthServerConfiguration));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.ExternalOAuthServerConfiguration));
            }

            var boasc = Environment.GetEnvironmentVariable("QPRPA_BUILT_IN_O_AUTH_SERVER_CONFIGURATION");
            if (boasc != null && !string.IsNullOrEmpty(boasc))
            { 
                settings.BuiltInOAuthServerConfiguration = boasc;
                settings.MarkSystemSettingConfigured(nameof(settings.BuiltInOAuthServerConfiguration));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.BuiltInOAuthServerConfiguration));
            }

            var mscv = Environment.GetEnvironmentVariable("QPRPA_MCP_SERVER_CONFIGURATION");
            if (mscv != null && !string.IsNullOrEmpty(mscv))
            { 
                settings.McpServerConfiguration = mscv;
                settings.MarkSystemSettingConfigured(nameof(settings.McpServerConfiguration));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.McpServerConfiguration));
            }

            // No block reads a property that another block sets, so the order of blocks only
            // decides the order of log entries.
            var ctv = Environment.GetEnvironmentVariable("QPRPA_CONTENT_TRANSLATIONS");
            if (ctv != null && !string.IsNullOrEmpty(ctv))
            { 
                settings.ContentTranslations = ctv;
                settings.MarkSystemSettingConfigured(nameof(settings.ContentTranslations));
                settings.MarkSystemSettingEnvironmentOverridden(nameof(settings.ContentTranslations));
            }

            // Returns the instance chosen at the start, now carrying every environment value that
            // was applied. Properties whose variables were unset, empty or invalid are untouched.
            return settings;
        }
    }
}
