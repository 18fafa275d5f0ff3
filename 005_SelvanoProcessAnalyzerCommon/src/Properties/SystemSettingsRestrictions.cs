/*
 * Limits which system settings API callers can see or change, based on the JSON array in
 * ApiRestrictedSettings. Parse sorts each entry into one of two kinds. An entry that names a known
 * setting becomes a whole-setting restriction in TopLevelSettings, which is exposed to callers
 * rather than applied here. Any other entry is a JSON path, checked against the effective settings
 * and tied to a single Json-typed root setting. Apply removes what those paths match from an
 * outgoing dictionary, and Validate rejects updates that change anything they match.
 */
namespace Selvano.ProcessAnalyzer.Common.Properties {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    internal sealed class SystemSettingsRestrictions {
        private readonly IReadOnlyCollection<RestrictedJsonPath> jsonPaths;

        private SystemSettingsRestrictions(ISet<string> topLevelSettings, IReadOnlyCollection<RestrictedJsonPath> jsonPaths) {
            TopLevelSettings = topLevelSettings;
            this.jsonPaths = jsonPaths;
        }

        internal ISet<string> TopLevelSettings { get; }

        internal static SystemSettingsRestrictions Parse(CoreSettings settings) {
            // An empty or whitespace value is treated as a configuration error, not as "nothing
            // restricted".
            if (string.IsNullOrWhiteSpace(settings.ApiRestrictedSettings)) {
                throw InvalidConfiguration();
            }

            try {
                var parsed = JToken.Parse(settings.ApiRestrictedSettings);

                if (parsed is not JArray restrictedSettings) {
                    throw InvalidConfiguration();
                }

                // Paths are resolved against the effective settings, so a path that matches
                // nothing at startup is rejected in RestrictedJsonPath.Parse.
                var settingsJson = JObject.FromObject(settings.GetEffectiveSystemSettings());
                var topLevelSettings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var jsonPaths = new List<RestrictedJsonPath>();

                foreach (var restrictedSetting in restrictedSettings) {
                    if (restrictedSetting.Type != JTokenType.String) {
                        throw InvalidConfiguration();
                    }

                    var path = restrictedSetting.Value<string>();

                    if (string.IsNullOrWhiteSpace(path)) {
                        throw Selvano.Utils.UserInputErrorOperation.Make("ApiRestrictedSettings must not contain empty paths.", "User input error operation.", null);
                    }

                    // The canonical metadata name is stored, so the case-insensitive set holds one
                    // spelling per setting.
                    if (CoreSettings.TryGetSystemSettingMetadata(path, out var metadata)) {
                        topLevelSettings.Add(metadata.Name);
                    } else {
                        jsonPaths.Add(RestrictedJsonPath.Parse(path, settingsJson));
                    }
                }

                return new SystemSettingsRestrictions(topLevelSettings, jsonPaths);
            } catch (Exception ex) when (ex is JsonException or FormatException or OverflowException) {
                throw InvalidConfiguration(ex);
            }
        }

        /// <summary>
        /// Mutates the dictionary in place by round-tripping it through a JObject. For example, the
        /// path $.Foo.Secret applied to Foo = {"Secret":1,"A":2} leaves Foo = {"A":2}. A path that
        /// removes a whole top-level property also drops that key from the dictionary.
        /// </summary>
        internal void Apply(IDictionary<string, object> settings) {
            var settingsJson = JObject.FromObject(settings);

            foreach (var jsonPath in jsonPaths) {
                RemoveRestrictedProperties(settingsJson, jsonPath);
            }

            foreach (var setting in settings.ToArray()) {
                var property = settingsJson.Property(setting.Key, StringComparison.Ordinal);

                if (property is null) {
                    settings.Remove(setting.Key);
                    continue;
                }

                // Only Json-typed settings are written back with their pruned value. Other entries
                // keep their original object.
                if (CoreSettings.TryGetSystemSettingMetadata(setting.Key, out var metadata)
                    && metadata.Type == SystemSettingValueType.Json) {
                    settings[setting.Key] = property.Value.ToObject<object>()!;
                }
            }
        }

        /// <summary>
        /// Throws on the first path whose matches differ between current and candidate, whether in
        /// count or in any pair compared by position.
        /// </summary>
        internal void Validate(IReadOnlyDictionary<string, string> currentValues, IReadOnlyDictionary<string, string> candidateValues) {
            var currentSettingsJson = CreateSettingsJson(currentValues);
            var candidateSettingsJson = CreateSettingsJson(candidateValues);

            foreach (var jsonPath in jsonPaths) {
                // A path whose root setting is absent from both the current and the candidate
                // values is skipped, since neither side has anything under it.
                if (currentSettingsJson.Property(jsonPath.RootSetting, StringComparison.Ordinal) is null
                    && candidateSettingsJson.Property(jsonPath.RootSetting, StringComparison.Ordinal) is null) {
                    continue;
                }

                var currentMatches = SelectRestrictedPropertyValues(currentSettingsJson, jsonPath);
                var candidateMatches = SelectRestrictedPropertyValues(candidateSettingsJson, jsonPath);

                if (!RestrictedMatchesEqual(currentMatches, candidateMatches)) {
                    throw Selvano.Utils.UserInputErrorOperation.Make($"System setting path {jsonPath.Path} is not available for modification.", "User input error operation.", null);
                }
            }
        }

        private static Exception InvalidConfiguration(Exception? exception = null) {
            return Selvano.Utils.UserInputErrorOperation.Make("ApiRestrictedSettings must contain a JSON array of setting names or supported JSON property paths.", "User input error operation.", exception);
        }

        /// <summary>
        /// Keys are normalised to metadata.Name. A Json-typed value that fails to parse becomes
        /// null, so comparison can still proceed instead of throwing.
        /// </summary>
        private static JObject CreateSettingsJson(IEnumerable<KeyValuePair<string, string>> values) {
            var settings = new JObject();

            foreach (var setting in values) {
                CoreSettings.TryGetSystemSettingMetadata(setting.Key, out var metadata);

                if (metadata.Type == SystemSettingValueType.Json && setting.Value is not null) {
                    try {
                        settings[metadata.Name] = JToken.Parse(setting.Value);
                    } catch (JsonException) {
                        settings[metadata.Name] = JValue.CreateNull();
                    }
                } else {
                    // Non-Json values are kept as plain strings, so they compare as text.
                    settings[metadata.Name] = setting.Value is null ? JValue.CreateNull() : new JValue(setting.Value);
                }
            }

            return settings;
        }

        /// <summary>
        /// Parents are collected into an array before any removal so the tree is not modified while
        /// it is being enumerated. Distinct prevents removing the same property twice.
        /// </summary>
        private static void RemoveRestrictedProperties(JToken root, RestrictedJsonPath jsonPath) {
            foreach (var parent in SelectRestrictedPropertyValues(root, jsonPath)
                .Select(match => match.Value.Parent)
                .Cast<JProperty>()
                .Distinct()
                .ToArray()) {
                parent.Remove();
            }
        }

        private static IReadOnlyCollection<RestrictedMatch> SelectRestrictedPropertyValues(JToken root, RestrictedJsonPath jsonPath) {
            JToken[] restrictedTokens;

            try {
                restrictedTokens = root.SelectTokens(jsonPath.Path).ToArray();
            } catch (JsonException ex) {
                throw InvalidConfiguration(ex);
            }

            // Requiring a JProperty parent rules out array elements and the root. For example,
            // $.Foo.Items[0] selects an element whose parent is a JArray, so it is rejected.
            if (restrictedTokens.Any(token => token.Parent is not JProperty)) {
                throw Selvano.Utils.UserInputErrorOperation.Make($"ApiRestrictedSettings path {jsonPath.Path} must identify JSON properties.", "User input error operation.", null);
            }

            return restrictedTokens
                .Select(token => new RestrictedMatch(token))
                .ToArray();
        }

        private static bool RestrictedMatchesEqual(
            IReadOnlyCollection<RestrictedMatch> currentMatches,
            IReadOnlyCollection<RestrictedMatch> candidateMatches) {
            // The count is checked first because Zip stops at the shorter sequence, which would
            // hide extra or missing matches.
            return currentMatches.Count == candidateMatches.Count
                && currentMatches.Zip(candidateMatches).All(matches => JToken.DeepEquals(matches.First.Value, matches.Second.Value));
        }

        private sealed record RestrictedMatch(JToken Value);

        private sealed record RestrictedJsonPath(string Path, string RootSetting) {
            internal static RestrictedJsonPath Parse(string path, JObject settings) {
                // RootSetting is left unset because SelectRestrictedPropertyValues reads only
                // Path.
                var parsedPath = new RestrictedJsonPath(path, null!);
                var matches = SelectRestrictedPropertyValues(settings, parsedPath);

                // A path that selects nothing in the effective settings is treated as invalid.
                if (matches.Count == 0) {
                    throw Selvano.Utils.UserInputErrorOperation.Make($"ApiRestrictedSettings contains invalid JSON path {path}.", "User input error operation.", null);
                }

                // The outermost JProperty ancestor of each match is the top-level setting the
                // match lives under.
                var matchingProperties = matches
                    .Select(match => match.Value.Ancestors().OfType<JProperty>().LastOrDefault())
                    .ToArray();

                // Every match must sit under a direct property of the root, and all matches must
                // share one setting name, which must be a known Json-typed setting. For example,
                // $.*.Secret matching under two settings fails the distinct-name check.
                if (matchingProperties.Any(property => property?.Parent != settings)
                    || matchingProperties.Select(property => property!.Name)
                        .Distinct(StringComparer.Ordinal)
                        .Skip(1)
                        .Any()
                    || !CoreSettings.TryGetSystemSettingMetadata(matchingProperties[0]!.Name, out var metadata)
                    || metadata.Type != SystemSettingValueType.Json) {
                    throw Selvano.Utils.UserInputErrorOperation.Make($"ApiRestrictedSettings contains invalid JSON path {path}.", "User input error operation.", null);
                }

                // The canonical metadata name is stored so that Validate's ordinal lookups match
                // the keys built by CreateSettingsJson.
                return new RestrictedJsonPath(path, metadata.Name);
            }
        }
    }
}
