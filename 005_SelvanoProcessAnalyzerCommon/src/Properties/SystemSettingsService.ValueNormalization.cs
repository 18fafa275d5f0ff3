/*
 * Converts a value given for a system setting into the text stored for it. JSON settings are
 * parsed or serialized into a token, checked against a declared shape when one is set, and kept as
 * compact JSON together with the token. Boolean and Integer settings are parsed in the invariant
 * culture and written back out, and other types keep their invariant text. A value that cannot be
 * read is refused with a user input error naming the setting. HasValidScalarValue only tests
 * whether a JSON scalar converts to a given CLR type.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Properties;

public static partial class SystemSettingsService
{
    /// <summary>
    /// Turns the value of a setting change into the text stored in the configuration table and, for JSON settings, its token.
    /// A value that does not fit the setting's type is refused.
    /// </summary>
    private static NormalizedSystemSettingValue NormalizeValue(SystemSettingMetadata setting, object value)
    {
        // A local function, so each refusal builds a fresh exception that carries the setting
        // name.
        Exception Invalid() => UserInputErrorOperation.Make("Invalid value for system setting " + setting.Name + ".");

        if (setting.Type == SystemSettingValueType.Json)
        {
            JToken token;
            try
            {
                // Null becomes JSON null and a token is used as given. A string is parsed as JSON
                // text and anything else is serialized, so the string "5" becomes the number 5,
                // while "abc" fails to parse and is refused.
                token = value switch
                {
                    null => JValue.CreateNull(),
                    JToken jsonToken => jsonToken,
                    string text => JToken.Parse(text),
                    _ => JToken.FromObject(value)
                };
            }
            catch (JsonException)
            {
                throw Invalid();
            }
            if (setting.JsonValueType != null && !HasValidJsonShape(token, setting.JsonValueType))
                throw UserInputErrorOperation.Make("System setting " + setting.Name + " contains JSON that does not match its declared type.");
            // Formatting.None stores compact text, so { "a": 1 } is saved as {"a":1}.
            return new NormalizedSystemSettingValue(token.ToString(Formatting.None), token);
        }

        // A JValue is unwrapped to its CLR value, so a JSON 42 is handled like the number 42. An
        // object or array token stays a token and is refused just below.
        object scalar = value is JValue jsonValue ? jsonValue.Value : value;
        if (scalar is JToken)
            throw Invalid();
        switch (setting.Type)
        {
            case SystemSettingValueType.Boolean:
                // A bool is taken as it is. Otherwise the invariant text is parsed
                // case-insensitively, so "TRUE" is stored as "True". Null gives empty text and is
                // refused.
                if (scalar is bool boolean || bool.TryParse(Convert.ToString(scalar, CultureInfo.InvariantCulture), out boolean))
                    return new NormalizedSystemSettingValue(boolean.ToString(), null);
                throw Invalid();
            case SystemSettingValueType.Integer:
                // The invariant text must fit an int. 12.5 and 3000000000 are refused, while " 7 "
                // gives 7 because NumberStyles.Integer allows surrounding white space.
                if (int.TryParse(Convert.ToString(scalar, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer))
                    return new NormalizedSystemSettingValue(integer.ToString(CultureInfo.InvariantCulture), null);
                throw Invalid();
            default:
                // Any other type keeps its invariant text, and a null value becomes an empty
                // string.
                return new NormalizedSystemSettingValue(Convert.ToString(scalar, CultureInfo.InvariantCulture), null);
        }
    }

    /// <summary>
    /// Tells whether a JSON scalar converts to the declared scalar type.
    /// </summary>
    private static bool HasValidScalarValue(JToken token, Type declaredType)
    {
        if (token is not JValue)
            return false;
        try
        {
            // Only whether the conversion succeeds matters; the converted value is thrown away.
            token.ToObject(declaredType);
            return true;
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidCastException or ArgumentException or OverflowException)
        {
            return false;
        }
    }
}
