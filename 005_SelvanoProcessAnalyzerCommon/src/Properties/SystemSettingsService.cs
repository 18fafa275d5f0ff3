/*
 * Reads and writes system settings for a user with global read-write permission. Get asks the
 * current settings for their readable values, leaving out restricted top-level ones. Set checks
 * every requested change against setting metadata, deployment overrides, secret and read-only
 * flags and API restrictions. It then loads the matching configuration rows in one database
 * operation, merges JSON objects into the stored values and saves them together. Secret detection
 * and removal walk the JSON alongside the setting's declared .NET type, using
 * SystemSettingSecretAttribute. JSON properties that match no declared property fall back to
 * matching secret property names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Sql.Entities;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Properties;

public static partial class SystemSettingsService
{
    public static IDictionary<string, object> Get(InMemoryCore core)
    {
        ArgumentNullException.ThrowIfNull(core);
        // Reading needs ReadWrite permission as well, not just writing.
        core.SessionManager.CheckGlobalUserPermission(PermissionType.ReadWrite);

        CoreSettings settings = core.CoreSettings.Current;
        SystemSettingsRestrictions restrictedSettings = SystemSettingsRestrictions.Parse(settings);
        // Restricted top-level names are passed in when the readable values are built, and the
        // same dictionary then goes to Apply before it is returned.
        IDictionary<string, object> values = settings.GetReadableSystemSettings(restrictedSettings.TopLevelSettings);
        restrictedSettings.Apply(values);
        return values;
    }

    /// <summary>
    /// The whole batch is validated and normalized before any database work, so a single bad change
    /// throws and nothing is saved.
    /// </summary>
    public static void Set(
        InMemoryCore core,
        IDictionary<string, object> changes,
        SystemSettingsWriteOptions options = SystemSettingsWriteOptions.None)
    {
        ArgumentNullException.ThrowIfNull(core);
        core.SessionManager.CheckGlobalUserPermission(PermissionType.ReadWrite);

        // A null or empty changes dictionary is rejected, so every call writes at least one
        // setting.
        if (changes == null || changes.Count == 0)
            throw UserInputErrorOperation.Make("At least one system setting must be specified.");

        CoreSettings effectiveSettings = core.CoreSettings.GetCoreSettings(true);
        // With IgnoreApiRestrictions the restriction set is null, and the restricted-name check in
        // ValidateAndNormalize is skipped.
        SystemSettingsRestrictions restrictedSettings = options.HasFlag(SystemSettingsWriteOptions.IgnoreApiRestrictions)
            ? null
            : SystemSettingsRestrictions.Parse(effectiveSettings);
        bool allowSecrets = options.HasFlag(SystemSettingsWriteOptions.AllowSecrets);

        // ToArray runs validation for every change now, not lazily inside the database operation.
        // Keys become the metadata names, so the duplicate check compares those rather than the
        // caller's spelling.
        var normalizedChanges = changes
            .Select(change => ValidateAndNormalize(
                change,
                effectiveSettings,
                restrictedSettings?.TopLevelSettings,
                allowSecrets))
            .ToArray();
        // Duplicates are found ignoring case, so "Timeout" and "timeout" are reported as one
        // duplicate key.
        var duplicateKeys = normalizedChanges
            .GroupBy(change => change.Key, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Select(group => group.Key)
            .ToArray();
        if (duplicateKeys.Length > 0)
            throw UserInputErrorOperation.Make("System setting(s) specified more than once: " + string.Join(", ", duplicateKeys) + ".");

        PaContext.OperationWrapper(core.ConnectionString, context =>
        {
            string[] keys = normalizedChanges.Select(change => change.Key).ToArray();
            // Only rows whose key is among the normalized keys are loaded, and they are keyed by
            // that same name for the lookups below.
            var settings = context.Configuration
                .Where(item => keys.Contains(item.Key))
                .ToDictionary(item => item.Key);

            string[] missingKeys = keys.Where(key => !settings.ContainsKey(key)).ToArray();
            // Only the first missing key is named, and the exception is thrown before SaveChanges,
            // so no row is written.
            if (missingKeys.Length > 0)
                throw UserInputErrorOperation.Make("System setting " + missingKeys[0] + " is not available for modification.");

            foreach (NormalizedSettingChange change in normalizedChanges)
                settings[change.Key].Value = MergeJsonValue(change.Key, settings[change.Key].Value, change.Value);
            // All changes are saved in a single SaveChanges call.
            context.SaveChanges();
        }, "SetSystemSettings");

        // The returned settings are discarded here, so this call is made only for its side
        // effects, after the save.
        core.CoreSettings.GetCoreSettings(true);
        // Only setting names are logged, never their values.
        Selvano.Utils.Log.WriteLogEntry("System settings changed: " + string.Join(", ", normalizedChanges.Select(change => change.Key)), source: nameof(Set));
    }

    /// <summary>
    /// The checks run in a fixed order: unknown name, deployment override, secret, then read-only
    /// or restricted. A secret setting that is also read-only therefore reports the secret error.
    /// </summary>
    private static NormalizedSettingChange ValidateAndNormalize(
        KeyValuePair<string, object> change,
        CoreSettings effectiveSettings,
        ISet<string> restrictedSettings,
        bool allowSecrets)
    {
        if (string.IsNullOrWhiteSpace(change.Key) || !CoreSettings.TryGetSystemSettingMetadata(change.Key, out SystemSettingMetadata setting))
            throw UserInputErrorOperation.Make("Unknown system setting: " + change.Key + ".");

        if (effectiveSettings.IsSystemSettingEnvironmentOverridden(setting.Name))
            throw UserInputErrorOperation.Make("The " + setting.Name + " property is controlled by deployment and cannot be changed.");
        if (!allowSecrets && setting.Access.HasFlag(SystemSettingAccess.Secret))
            throw SecretSettingError();
        if (setting.Access.HasFlag(SystemSettingAccess.ReadOnly) || restrictedSettings?.Contains(setting.Name) == true)
            throw UserInputErrorOperation.Make("System setting " + setting.Name + " is not available for modification.");

        NormalizedSystemSettingValue value = NormalizeValue(setting, change.Value);
        // The scan runs only when the setting declares a JSON type and the normalized value
        // carries a parsed token.
        if (!allowSecrets && setting.JsonValueType != null && value.JsonToken != null && ContainsSecretProperty(value.JsonToken, setting.JsonValueType))
            throw SecretSettingError();

        return new NormalizedSettingChange(setting.Name, value);
    }

    private static Exception SecretSettingError() =>
        UserInputErrorOperation.Make("Setting secrets with SetSystemSettings is prohibited because they could be exposed.");

    /// <summary>
    /// Values that are not strings, not of Json type, or blank are returned unchanged. Malformed
    /// JSON, or JSON whose shape does not match the declared type, yields null. Secrets are
    /// stripped by default.
    /// </summary>
    internal static object ConvertForOutput(
        object value,
        SystemSettingValueType type,
        Type jsonValueType,
        bool removeSecrets = true)
    {
        if (value is not string serializedValue)
            return value;
        if (type != SystemSettingValueType.Json || string.IsNullOrWhiteSpace(serializedValue))
            return value;

        try
        {
            JToken jsonToken = JToken.Parse(serializedValue);
            if (jsonValueType != null)
            {
                if (!HasValidJsonShape(jsonToken, jsonValueType))
                    return null;
                if (removeSecrets)
                    RemoveSecretProperties(jsonToken, jsonValueType);
            }

            // Scalar JSON such as "42" returns the original string, and only objects and arrays
            // are converted.
            return jsonToken.Type is JTokenType.Object or JTokenType.Array
                ? jsonToken.ToObject<object>()
                : value;
        }
        catch (JsonReaderException)
        {
            return null;
        }
    }

    /// <summary>
    /// Merging happens only for Json settings whose stored value is non-blank and whose new value
    /// is a JSON object. Otherwise the new serialized value replaces the stored one.
    /// </summary>
    private static string MergeJsonValue(
        string settingName,
        string currentValue,
        NormalizedSystemSettingValue newValue)
    {
        if (!CoreSettings.TryGetSystemSettingMetadata(settingName, out SystemSettingMetadata setting) ||
            setting.Type != SystemSettingValueType.Json ||
            string.IsNullOrWhiteSpace(currentValue) ||
            newValue.JsonToken is not JObject incomingObject)
        {
            return newValue.SerializedValue;
        }

        try
        {
            JObject currentObject = JObject.Parse(currentValue);
            // Arrays are replaced and explicit nulls overwrite. For example, current
            // {"a":1,"b":[1,2]} merged with {"b":[3],"c":null} gives {"a":1,"b":[3],"c":null}.
            // Names compare ordinally, so "Port" and "port" both survive the merge, and the shape
            // check below then rejects them.
            currentObject.Merge(incomingObject, new JsonMergeSettings
            {
                MergeArrayHandling = MergeArrayHandling.Replace,
                MergeNullValueHandling = MergeNullValueHandling.Merge,
                PropertyNameComparison = StringComparison.Ordinal,
            });
            if (setting.JsonValueType != null && !HasValidJsonShape(currentObject, setting.JsonValueType))
                throw UserInputErrorOperation.Make("System setting " + setting.Name + " contains JSON that does not match its declared type.");
            return currentObject.ToString(Formatting.None);
        }
        catch (JsonException)
        {
            // A stored value that does not parse as an object, for example a JSON array, is
            // replaced by the new value.
            return newValue.SerializedValue;
        }
    }

    private static bool ContainsSecretProperty(JToken token, Type objectType) =>
        ContainsSecretProperty(token, objectType, GetSecretPropertyNames(objectType));

    /// <summary>
    /// Arrays recurse into each item using the collection's item type. Scalars never contain
    /// secrets. Each object property is matched to a .NET property, ignoring case.
    /// </summary>
    private static bool ContainsSecretProperty(
        JToken token,
        Type objectType,
        ISet<string> secretPropertyNames)
    {
        if (token is JArray jsonArray)
            return jsonArray.Any(item => ContainsSecretProperty(item, GetItemType(objectType), secretPropertyNames));
        if (token is not JObject jsonObject)
            return false;

        foreach (JProperty property in jsonObject.Properties())
        {
            PropertyInfo dotNetProperty = GetProperty(objectType, property.Name);
            // A property unknown to the declared type, or one under a null type, is searched by
            // name against secret names gathered from the whole root type.
            if (dotNetProperty == null)
            {
                if (ContainsSecretPropertyName(property, secretPropertyNames))
                    return true;
                continue;
            }
            if (dotNetProperty.IsDefined(typeof(SystemSettingSecretAttribute)))
                return true;
            if (ContainsSecretProperty(property.Value, dotNetProperty.PropertyType, secretPropertyNames))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A property matches on its own name, or on any name found beneath its value.
    /// </summary>
    private static bool ContainsSecretPropertyName(JToken token, ISet<string> secretPropertyNames) => token switch
    {
        JProperty property => secretPropertyNames.Contains(property.Name) || ContainsSecretPropertyName(property.Value, secretPropertyNames),
        JContainer container => container.Children().Any(child => ContainsSecretPropertyName(child, secretPropertyNames)),
        _ => false,
    };

    /// <summary>
    /// Unknown JSON properties are accepted, and known ones are validated recursively against their
    /// property type.
    /// </summary>
    private static bool HasValidJsonShape(JToken token, Type declaredType)
    {
        // Null is valid for reference types and Nullable<T>: null against int fails, and null
        // against int? passes.
        if (token.Type == JTokenType.Null)
            return !declaredType.IsValueType || Nullable.GetUnderlyingType(declaredType) != null;

        declaredType = Nullable.GetUnderlyingType(declaredType) ?? declaredType;
        // Scalars are checked before GetItemType because string implements IEnumerable<char> and
        // would otherwise require an array.
        if (IsScalarType(declaredType))
            return HasValidScalarValue(token, declaredType);
        Type itemType = GetItemType(declaredType);
        if (itemType != null)
            return token is JArray jsonArray && jsonArray.All(item => HasValidJsonShape(item, itemType));
        if (token is not JObject jsonObject)
            return false;

        JProperty[] properties = jsonObject.Properties().ToArray();
        var matchingNames = properties
            .Select(jsonProperty => GetProperty(declaredType, jsonProperty.Name)?.Name)
            .Where(propertyName => propertyName != null);
        // The object is invalid when two JSON names map to the same .NET property, ignoring case,
        // for example "Port" and "port".
        if (matchingNames.GroupBy(propertyName => propertyName, StringComparer.OrdinalIgnoreCase).Any(group => group.Count() > 1))
            return false;

        return properties.All(jsonProperty =>
        {
            PropertyInfo property = GetProperty(declaredType, jsonProperty.Name);
            return property == null || HasValidJsonShape(jsonProperty.Value, property.PropertyType);
        });
    }

    private static bool IsScalarType(Type type) =>
        type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
        type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid) ||
        type == typeof(TimeSpan) || type == typeof(Uri);

    private static void RemoveSecretProperties(JToken token, Type objectType) =>
        RemoveSecretProperties(token, objectType, GetSecretPropertyNames(objectType));

    /// <summary>
    /// Mirrors ContainsSecretProperty but removes the matches in place instead of reporting them.
    /// </summary>
    private static void RemoveSecretProperties(
        JToken token,
        Type objectType,
        ISet<string> secretPropertyNames)
    {
        if (token is JArray jsonArray)
        {
            foreach (JToken item in jsonArray)
                RemoveSecretProperties(item, GetItemType(objectType), secretPropertyNames);
            return;
        }
        if (token is not JObject jsonObject)
            return;

        // The properties are copied to an array first because Remove changes the collection being
        // enumerated.
        foreach (JProperty property in jsonObject.Properties().ToArray())
        {
            PropertyInfo dotNetProperty = GetProperty(objectType, property.Name);
            if (dotNetProperty == null)
            {
                // Secret-named descendants are removed first, then the property itself if its own
                // name is secret.
                RemoveSecretPropertiesByName(property.Value, secretPropertyNames);
                if (secretPropertyNames.Contains(property.Name))
                    property.Remove();
            }
            else if (dotNetProperty.IsDefined(typeof(SystemSettingSecretAttribute)))
                property.Remove();
            else
                RemoveSecretProperties(property.Value, dotNetProperty.PropertyType, secretPropertyNames);
        }
    }

    private static void RemoveSecretPropertiesByName(JToken token, ISet<string> secretPropertyNames)
    {
        if (token is not JContainer container)
            return;

        foreach (JProperty property in container.Descendants().OfType<JProperty>().ToArray())
        {
            if (secretPropertyNames.Contains(property.Name))
                property.Remove();
        }
    }

    /// <summary>
    /// The name set ignores case, matching how GetProperty compares names.
    /// </summary>
    private static HashSet<string> GetSecretPropertyNames(Type objectType)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectSecretPropertyNames(objectType, names, new HashSet<Type>());
        return names;
    }

    private static void CollectSecretPropertyNames(Type objectType, ISet<string> names, ISet<Type> visitedTypes)
    {
        objectType = Nullable.GetUnderlyingType(objectType) ?? objectType;
        // The visited set stops infinite recursion on self-referencing types. A collection type is
        // also marked visited before its item type is walked.
        if (IsScalarType(objectType) || !visitedTypes.Add(objectType))
            return;

        Type itemType = GetItemType(objectType);
        if (itemType != null)
        {
            CollectSecretPropertyNames(itemType, names, visitedTypes);
            return;
        }
        // Types from other assemblies are not walked, so their properties never contribute secret
        // names.
        if (objectType.Assembly != typeof(SystemSettingsService).Assembly)
            return;

        foreach (PropertyInfo property in objectType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (property.IsDefined(typeof(SystemSettingSecretAttribute)))
                names.Add(property.Name);
            else
                CollectSecretPropertyNames(property.PropertyType, names, visitedTypes);
        }
    }

    /// <summary>
    /// Returns the first public instance property whose name matches ignoring case, or null when
    /// the type is null.
    /// </summary>
    private static PropertyInfo GetProperty(Type objectType, string name) =>
        objectType?.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .FirstOrDefault(property => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase));

    private static Type GetItemType(Type type)
    {
        if (type?.IsArray == true)
            return type.GetElementType();
        // The type itself is appended because GetInterfaces on IEnumerable<T> does not list
        // IEnumerable<T>. For example, List<int> gives int, and a non-collection gives null.
        return type?.GetInterfaces().Append(type).FirstOrDefault(candidate => candidate?.IsGenericType == true && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            ?.GetGenericArguments()[0];
    }

    /// <summary>
    /// Key is the metadata name, not the caller's spelling.
    /// </summary>
    private sealed record NormalizedSettingChange(string Key, NormalizedSystemSettingValue Value);

    /// <summary>
    /// SerializedValue is stored when no merge applies. JsonToken is used for the secret scan and
    /// as the merge source.
    /// </summary>
    private sealed record NormalizedSystemSettingValue(string SerializedValue, JToken JsonToken);
}
