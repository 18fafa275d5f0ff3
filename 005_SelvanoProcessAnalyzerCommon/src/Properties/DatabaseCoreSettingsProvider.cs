/*
 * Reads key/value rows from the database's configuration table and copies each recognized key onto
 * a CoreSettings object, which it returns. LoadCoreSettings either fills a settings object the
 * caller passes in or starts from a fresh one. It opens a context from the stored connection
 * string and walks the table once without change tracking. Each key takes one of three paths: text
 * copied as stored, an integer parsed with int.TryParse, or a flag decoded from several spellings.
 * On success the property is set and its name passed to MarkSystemSettingConfigured; a value that
 * fails to parse is logged as a configuration error and leaves the property as it was.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Properties
{
        /// <summary>
        /// Loads CoreSettings for ICoreSettingsProvider from a database. It holds no state beyond
        /// the connection string, so each load call opens its own context and rereads every row.
        /// </summary>
        public class DatabaseCoreSettingsProvider : ICoreSettingsProvider<CoreSettings>
        {
                /// <summary>
                /// Used only to build a context inside LoadCoreSettings. It is not opened or
                /// checked here, so a bad value shows up only when a load is attempted.
                /// </summary>
                private readonly string connectionString;

                /// <summary>
                /// Construction does no I/O; the string is stored exactly as given and reused on
                /// every later load.
                /// </summary>
                public DatabaseCoreSettingsProvider(string connectionString)
                {
                        this.connectionString = connectionString;
                }

                /// <summary>
                /// When initialSettings is given, the method changes that same instance in place
                /// and returns it, so the caller's object reflects every applied row; a new
                /// CoreSettings is created only for null. Properties whose keys are absent from the
                /// table, or whose values fail to parse, keep the value the starting object had. A
                /// database error during the query is not caught here and reaches the caller, with
                /// the context still disposed by the using block.
                /// </summary>
                public CoreSettings LoadCoreSettings(CoreSettings? initialSettings = null)
                {
                        // This lets callers layer database values over settings loaded elsewhere.
                        // A caller that passes an object with SmtpPort 25, against a table row
                        // SmtpPort = 587, gets 587 back; a table with no SmtpPort row leaves 25.
                        CoreSettings settings = initialSettings ?? new CoreSettings();

                        // The context lives only for this call. The return sits inside the using,
                        // so the settings object is handed back after the loop ends, and the
                        // context is disposed on the way out whether the method returns or throws.
                        using (PaContext context = PaContext.CreateContextForConnectionString(connectionString))
                        {
                                // AsNoTracking reads the rows without registering them with the
                                // change tracker, which fits a read where nothing is saved back.
                                // No ordering is applied. If the query ever yielded the same key
                                // twice, both rows would be applied in turn and the later would
                                // win; a later duplicate that fails to parse would only log,
                                // leaving the earlier value in place.
                                foreach (var config in context.Configuration.AsNoTracking())
                                {
                                        // Keys are matched by exact, case-sensitive string
                                        // comparison, so a row stored as smtpport reaches default
                                        // and is ignored. The case labels are literal database key
                                        // names. Renaming a property changes the nameof uses below
                                        // but not the key read from the table.
                                        switch (config.Key)
                                        {
                                                // Text settings such as this one take the value
                                                // exactly as stored, with no emptiness or format
                                                // check. An empty row therefore still overwrites the
                                                // starting value and still counts as configured.
                                                case "ApiRestrictedSettings":
                                                        settings.ApiRestrictedSettings = config.Value;
                                                        // The name passed here is the property name, not the
                                                        // database key; in every case of this switch the two
                                                        // are spelled the same. nameof keeps the call in
                                                        // step with the property if the property is renamed.
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.ApiRestrictedSettings));
                                                        break;

                                                // Copied verbatim like the other text keys; nothing
                                                // trims or normalizes the stored text before
                                                // assignment.
                                                case "DefaultDataSource":
                                                        settings.DefaultDataSource = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.DefaultDataSource));
                                                        break;

                                                // Integer settings share one pattern: parse first,
                                                // and only on success assign and mark. For example,
                                                // '42' sets 42, and ' 42 ' also parses because
                                                // int.TryParse accepts surrounding white space.
                                                // '4.2', 'abc' and '3000000000' (outside the int
                                                // range) all take the logging branch.
                                                case "DatabaseVersion":
                                                        // The IsNullOrEmpty test sends null and empty rows
                                                        // straight to the else branch before parsing. Such a
                                                        // row is logged as invalid rather than silently
                                                        // treated as missing.
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int dbVersion))
                                                        {
                                                                // The property changes only after a successful
                                                                // parse, so a rejected row never leaves a partly
                                                                // applied value.
                                                                settings.DatabaseVersion = dbVersion;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.DatabaseVersion));
                                                        }
                                                        else
                                                        {
                                                                // The message carries the property name and the raw
                                                                // stored text, and the method name is passed as the
                                                                // source. Logging does not stop the loop, so the
                                                                // remaining rows are still applied after a bad one.
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.DatabaseVersion)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Read the same way as DatabaseVersion. The two
                                                // numbers are stored independently, and nothing here
                                                // compares them.
                                                case "InitializationScriptDatabaseVersion":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int initScriptVersion))
                                                        {
                                                                settings.InitializationScriptDatabaseVersion = initScriptVersion;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.InitializationScriptDatabaseVersion));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.InitializationScriptDatabaseVersion)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // No relation to DatabaseVersion is enforced here. A
                                                // minimum larger than the stored version loads
                                                // without complaint.
                                                case "MinimumDatabaseVersion":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int minDbVersion))
                                                        {
                                                                settings.MinimumDatabaseVersion = minDbVersion;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.MinimumDatabaseVersion));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.MinimumDatabaseVersion)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Stored as a plain integer. Any parsable number,
                                                // negatives included, is accepted, because this code
                                                // has no list of allowed values.
                                                case "DatabaseAvailabilityMode":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int dbMode))
                                                        {
                                                                settings.DatabaseAvailabilityMode = dbMode;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.DatabaseAvailabilityMode));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.DatabaseAvailabilityMode)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Taken as raw text, unlike the version numbers
                                                // above, so this key is never parsed or logged as
                                                // invalid.
                                                case "DatabaseId":
                                                        settings.DatabaseId = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.DatabaseId));
                                                        break;

                                                // There is no range check: '0' or '-5' parse and are
                                                // stored as given. The number is copied unchanged,
                                                // with no unit conversion.
                                                case "SessionIdleTimeout":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int sessionTimeout))
                                                        {
                                                                settings.SessionIdleTimeout = sessionTimeout;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.SessionIdleTimeout));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.SessionIdleTimeout)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // The SMTP keys mix types: server, user name,
                                                // password and sender address are copied as text,
                                                // the port is parsed as an integer, and SSL is
                                                // decoded as a flag.
                                                case "SmtpServer":
                                                        settings.SmtpServer = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SmtpServer));
                                                        break;

                                                // A port such as '587' is stored as 587. Nothing
                                                // checks that it falls within 0 to 65535, so '70000'
                                                // is accepted while '587x' is logged.
                                                case "SmtpPort":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int smtpPort))
                                                        {
                                                                settings.SmtpPort = smtpPort;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.SmtpPort));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.SmtpPort)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // User name and password are taken as text, so an
                                                // empty row replaces any starting value with an
                                                // empty one.
                                                case "SmtpAuthenticationUsername":
                                                        settings.SmtpAuthenticationUsername = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SmtpAuthenticationUsername));
                                                        break;

                                                case "SmtpAuthenticationPassword":
                                                        settings.SmtpAuthenticationPassword = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SmtpAuthenticationPassword));
                                                        break;

                                                // Flag settings accept more spellings than
                                                // bool.TryParse alone. The alternatives are tried in
                                                // order: bool.TryParse ('true', 'False', any case),
                                                // then 'Yes' or 'No' in any case, then any integer,
                                                // where zero means false and every other number
                                                // means true. The first alternative that matches
                                                // sets the flag, and the || chain stops there.
                                                case "SmtpEnableSSL":
                                                        // Each alternative both assigns smtpSSL and
                                                        // evaluates to true. A failed bool.TryParse leaves
                                                        // smtpSSL false. The 'Yes' branch assigns true,
                                                        // which is also its value. The 'No' assignment alone
                                                        // would evaluate to false, so it is compared with
                                                        // false to make the branch true. The integer branch
                                                        // compares the assignment with the same expression,
                                                        // which is always equal, so any parsed integer is
                                                        // accepted. Traces: 'YES' gives true, '0' gives
                                                        // false, '-3' gives true, 'on' is logged.
                                                        if (!string.IsNullOrEmpty(config.Value) && 
                                                            (bool.TryParse(config.Value, out bool smtpSSL) ||
                                                             string.Equals(config.Value, "Yes", StringComparison.OrdinalIgnoreCase) && (smtpSSL = true) ||
                                                             string.Equals(config.Value, "No", StringComparison.OrdinalIgnoreCase) && (smtpSSL = false) == false ||
                                                             int.TryParse(config.Value, out int smtpSSLInt) && (smtpSSL = smtpSSLInt != 0) == (smtpSSLInt != 0)))
                                                        {
                                                                // Reached only when one of the four alternatives
                                                                // matched, and each of them assigns smtpSSL, so it
                                                                // holds the decoded value here.
                                                                settings.SmtpEnableSSL = smtpSSL;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.SmtpEnableSSL));
                                                        }
                                                        else
                                                        {
                                                                // Text such as 'on', 'enabled' or '1.0' matches none
                                                                // of the four forms and lands here, and the setting
                                                                // keeps its starting value.
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.SmtpEnableSSL)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // The sender address is taken as text; its address
                                                // format is not checked here.
                                                case "SmtpFromAddress":
                                                        settings.SmtpFromAddress = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SmtpFromAddress));
                                                        break;

                                                // Parsed as an integer, not with the flag decoding
                                                // used for SmtpEnableSSL. So 'true' or 'Yes' is
                                                // logged as invalid, while '0' or '1' is stored as a
                                                // number.
                                                case "DeleteModelsInRecycleBinOnStartup":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int deleteModels))
                                                        {
                                                                settings.DeleteModelsInRecycleBinOnStartup = deleteModels;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.DeleteModelsInRecycleBinOnStartup));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.DeleteModelsInRecycleBinOnStartup)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Copied as text and not opened or checked here. The
                                                // sandbox bulk-copy timeout and batch size come from
                                                // separate integer keys further down.
                                                case "SandboxDatabaseConnectionString":
                                                        settings.SandboxDatabaseConnectionString = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SandboxDatabaseConnectionString));
                                                        break;

                                                // Of the display defaults, language, date format and
                                                // color palette are plain text; the first day of
                                                // week and the clock style are parsed.
                                                case "DefaultUiLanguage":
                                                        settings.DefaultUiLanguage = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.DefaultUiLanguage));
                                                        break;

                                                case "DefaultDateFormat":
                                                        settings.DefaultDateFormat = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.DefaultDateFormat));
                                                        break;

                                                // Stored with no range check, so '9' is accepted as
                                                // readily as '1'.
                                                case "DefaultFirstDayOfWeek":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int firstDayOfWeek))
                                                        {
                                                                settings.DefaultFirstDayOfWeek = firstDayOfWeek;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.DefaultFirstDayOfWeek));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.DefaultFirstDayOfWeek)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Decoded the same four ways as SmtpEnableSSL: 'no'
                                                // sets false, and '12' sets true because any
                                                // non-zero integer counts as true.
                                                case "DefaultUse12HourClock":
                                                        if (!string.IsNullOrEmpty(config.Value) && 
                                                            (bool.TryParse(config.Value, out bool use12HourClock) ||
                                                             string.Equals(config.Value, "Yes", StringComparison.OrdinalIgnoreCase) && (use12HourClock = true) ||
                                                             string.Equals(config.Value, "No", StringComparison.OrdinalIgnoreCase) && (use12HourClock = false) == false ||
                                                             int.TryParse(config.Value, out int use12HourClockInt) && (use12HourClock = use12HourClockInt != 0) == (use12HourClockInt != 0)))
                                                        {
                                                                settings.DefaultUse12HourClock = use12HourClock;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.DefaultUse12HourClock));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.DefaultUse12HourClock)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // The palette is taken verbatim; its content is not
                                                // parsed or validated here.
                                                case "DefaultColorPalette":
                                                        settings.DefaultColorPalette = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.DefaultColorPalette));
                                                        break;

                                                case "ServiceProviderLocation":
                                                        settings.ServiceProviderLocation = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.ServiceProviderLocation));
                                                        break;

                                                // The service-provider and SAML values, certificates
                                                // and metadata URL included, are copied as text;
                                                // nothing here loads, parses or validates them.
                                                case "SAMLUserIdAttribute":
                                                        settings.SAMLUserIdAttribute = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SAMLUserIdAttribute));
                                                        break;

                                                case "SAMLGroupsAttribute":
                                                        settings.SAMLGroupsAttribute = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SAMLGroupsAttribute));
                                                        break;

                                                case "SAMLMetadataUrl":
                                                        settings.SAMLMetadataUrl = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SAMLMetadataUrl));
                                                        break;

                                                case "SAMLSigningCertificate":
                                                        settings.SAMLSigningCertificate = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SAMLSigningCertificate));
                                                        break;

                                                case "SAMLEncryptionCertificate":
                                                        settings.SAMLEncryptionCertificate = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SAMLEncryptionCertificate));
                                                        break;

                                                // Read like SessionIdleTimeout. The two timeouts are
                                                // independent, and nothing here requires one to be
                                                // smaller than the other.
                                                case "SessionMaximumDuration":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int sessionMaxDuration))
                                                        {
                                                                settings.SessionMaximumDuration = sessionMaxDuration;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.SessionMaximumDuration));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.SessionMaximumDuration)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // The bulk-copy timeout and batch size are plain
                                                // integers; '0' or a negative number is accepted as
                                                // is.
                                                case "DatabaseBulkCopyTimeout":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int bulkCopyTimeout))
                                                        {
                                                                settings.DatabaseBulkCopyTimeout = bulkCopyTimeout;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.DatabaseBulkCopyTimeout));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.DatabaseBulkCopyTimeout)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                case "DatabaseBulkCopyBatchSize":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int bulkCopyBatchSize))
                                                        {
                                                                settings.DatabaseBulkCopyBatchSize = bulkCopyBatchSize;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.DatabaseBulkCopyBatchSize));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.DatabaseBulkCopyBatchSize)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // This limit and NumberOfParallelModelReaders accept
                                                // any int, including 0 and negatives, without
                                                // clamping.
                                                case "StartupModelLoadingMaxParallelism":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int smlMaxParallelism))
                                                        {
                                                                settings.StartupModelLoadingMaxParallelism = smlMaxParallelism;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.StartupModelLoadingMaxParallelism));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.StartupModelLoadingMaxParallelism)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                case "NumberOfParallelModelReaders":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int modelReaders))
                                                        {
                                                                settings.NumberOfParallelModelReaders = modelReaders;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.NumberOfParallelModelReaders));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.NumberOfParallelModelReaders)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // The sandbox pair mirrors DatabaseBulkCopyTimeout
                                                // and DatabaseBulkCopyBatchSize but fills separate
                                                // properties, so a row for one pair leaves the other
                                                // pair unchanged.
                                                case "SandboxDatabaseBulkCopyTimeout":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int sandboxBulkCopyTimeout))
                                                        {
                                                                settings.SandboxDatabaseBulkCopyTimeout = sandboxBulkCopyTimeout;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.SandboxDatabaseBulkCopyTimeout));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.SandboxDatabaseBulkCopyTimeout)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                case "SandboxDatabaseBulkCopyBatchSize":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int sandboxBulkCopyBatchSize))
                                                        {
                                                                settings.SandboxDatabaseBulkCopyBatchSize = sandboxBulkCopyBatchSize;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.SandboxDatabaseBulkCopyBatchSize));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.SandboxDatabaseBulkCopyBatchSize)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Uses the same four-way flag decoding; for example,
                                                // 'False' and '0' both set false and still mark the
                                                // setting configured.
                                                case "AllowNonTemporaryETLTargetTable":
                                                        if (!string.IsNullOrEmpty(config.Value) && 
                                                            (bool.TryParse(config.Value, out bool allowNonTemp) ||
                                                             string.Equals(config.Value, "Yes", StringComparison.OrdinalIgnoreCase) && (allowNonTemp = true) ||
                                                             string.Equals(config.Value, "No", StringComparison.OrdinalIgnoreCase) && (allowNonTemp = false) == false ||
                                                             int.TryParse(config.Value, out int allowNonTempInt) && (allowNonTemp = allowNonTempInt != 0) == (allowNonTempInt != 0)))
                                                        {
                                                                settings.AllowNonTemporaryETLTargetTable = allowNonTemp;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.AllowNonTemporaryETLTargetTable));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.AllowNonTemporaryETLTargetTable)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Another flag key with the same decoding; 'True',
                                                // 'yes' and '1' all set true here.
                                                case "AllowExternalDatasources":
                                                        if (!string.IsNullOrEmpty(config.Value) && 
                                                            (bool.TryParse(config.Value, out bool allowExternal) ||
                                                             string.Equals(config.Value, "Yes", StringComparison.OrdinalIgnoreCase) && (allowExternal = true) ||
                                                             string.Equals(config.Value, "No", StringComparison.OrdinalIgnoreCase) && (allowExternal = false) == false ||
                                                             int.TryParse(config.Value, out int allowExternalInt) && (allowExternal = allowExternalInt != 0) == (allowExternalInt != 0)))
                                                        {
                                                                settings.AllowExternalDatasources = allowExternal;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.AllowExternalDatasources));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.AllowExternalDatasources)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Stored as an integer code. This code neither maps
                                                // it to names nor restricts it, so any parsable
                                                // number is stored.
                                                case "AuthenticationMethod":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int authMethod))
                                                        {
                                                                settings.AuthenticationMethod = authMethod;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.AuthenticationMethod));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.AuthenticationMethod)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // Each LDAP value, from connection string to server
                                                // password, is copied as text like the other string
                                                // keys.
                                                case "LDAPConnectionString":
                                                        settings.LDAPConnectionString = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.LDAPConnectionString));
                                                        break;

                                                case "LDAPUserFilter":
                                                        settings.LDAPUserFilter = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.LDAPUserFilter));
                                                        break;

                                                case "LDAPUserSearchBase":
                                                        settings.LDAPUserSearchBase = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.LDAPUserSearchBase));
                                                        break;

                                                case "LDAPUserIdAttributeName":
                                                        settings.LDAPUserIdAttributeName = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.LDAPUserIdAttributeName));
                                                        break;

                                                case "LDAPServerUserName":
                                                        settings.LDAPServerUserName = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.LDAPServerUserName));
                                                        break;

                                                case "LDAPServerPassword":
                                                        settings.LDAPServerPassword = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.LDAPServerPassword));
                                                        break;

                                                // The external connection strings below are stored
                                                // as text without being opened. An empty row still
                                                // replaces the starting value and is marked
                                                // configured.
                                                case "RedshiftConnectionString":
                                                        settings.RedshiftConnectionString = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.RedshiftConnectionString));
                                                        break;

                                                case "SnowflakeConnectionString":
                                                        settings.SnowflakeConnectionString = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SnowflakeConnectionString));
                                                        break;

                                                case "SparkConnectionString":
                                                        settings.SparkConnectionString = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SparkConnectionString));
                                                        break;

                                                case "SqlServerConnectionString":
                                                        settings.SqlServerConnectionString = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.SqlServerConnectionString));
                                                        break;

                                                case "MeaConnectionString":
                                                        settings.MeaConnectionString = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.MeaConnectionString));
                                                        break;

                                                // Parsed like the other integer settings: '30' gives
                                                // 30, and an empty row is logged rather than read as
                                                // zero.
                                                case "QueryTimeout":
                                                        if (!string.IsNullOrEmpty(config.Value) && int.TryParse(config.Value, out int queryTimeout))
                                                        {
                                                                settings.QueryTimeout = queryTimeout;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.QueryTimeout));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.QueryTimeout)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // The AI-related keys, the API key and URL included,
                                                // are copied as text with no format checks.
                                                case "OpenAIAPIKey":
                                                        settings.OpenAIAPIKey = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.OpenAIAPIKey));
                                                        break;

                                                case "OpenAIUrl":
                                                        settings.OpenAIUrl = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.OpenAIUrl));
                                                        break;

                                                case "OpenAIDefaultModelName":
                                                        settings.OpenAIDefaultModelName = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.OpenAIDefaultModelName));
                                                        break;

                                                case "AIAgentDefaultModelName":
                                                        settings.AIAgentDefaultModelName = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.AIAgentDefaultModelName));
                                                        break;

                                                case "DefaultCortexAgentsModelName":
                                                        settings.DefaultCortexAgentsModelName = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.DefaultCortexAgentsModelName));
                                                        break;

                                                // The last flag key, decoded the same way. A 'No'
                                                // row sets false and marks the setting configured;
                                                // leaving the key out instead keeps the starting
                                                // value and marks nothing.
                                                case "CacheOnlyPrimaryKeysForFilters":
                                                        if (!string.IsNullOrEmpty(config.Value) && 
                                                            (bool.TryParse(config.Value, out bool cacheOnlyPks) ||
                                                             string.Equals(config.Value, "Yes", StringComparison.OrdinalIgnoreCase) && (cacheOnlyPks = true) ||
                                                             string.Equals(config.Value, "No", StringComparison.OrdinalIgnoreCase) && (cacheOnlyPks = false) == false ||
                                                             int.TryParse(config.Value, out int cacheOnlyPksInt) && (cacheOnlyPks = cacheOnlyPksInt != 0) == (cacheOnlyPksInt != 0)))
                                                        {
                                                                settings.CacheOnlyPrimaryKeysForFilters = cacheOnlyPks;
                                                                settings.MarkSystemSettingConfigured(nameof(CoreSettings.CacheOnlyPrimaryKeysForFilters));
                                                        }
                                                        else
                                                        {
                                                                Log.WriteLogEntry($"Invalid {nameof(CoreSettings.CacheOnlyPrimaryKeysForFilters)} value: {config.Value}", ErrorCode.CONFIGURATION_ERROR, null, nameof(LoadCoreSettings));
                                                        }

                                                        break;

                                                // The OAuth and MCP server configurations are stored
                                                // as whole strings; any structure inside them is not
                                                // parsed here.
                                                case "ExternalOAuthServerConfiguration":
                                                        settings.ExternalOAuthServerConfiguration = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.ExternalOAuthServerConfiguration));
                                                        break;

                                                case "BuiltInOAuthServerConfiguration":
                                                        settings.BuiltInOAuthServerConfiguration = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.BuiltInOAuthServerConfiguration));
                                                        break;

                                                case "McpServerConfiguration":
                                                        settings.McpServerConfiguration = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.McpServerConfiguration));
                                                        break;

                                                // Also kept as one text value and passed on
                                                // unparsed.
                                                case "ContentTranslations":
                                                        settings.ContentTranslations = config.Value;
                                                        settings.MarkSystemSettingConfigured(nameof(CoreSettings.ContentTranslations));
                                                        break;

                                                // Rows whose key matches no case are skipped without
                                                // logging. A misspelled key therefore leaves its
                                                // setting at the starting value with no error
                                                // recorded.
                                                default:
                                                        // Unknown key, skip it
                                                        break;
                                        }
                                }

                                // Returned from inside the using after every row has been visited.
                                // With a non-null argument, this is the caller's own instance.
                                return settings;
                        }
                }
        }


}
