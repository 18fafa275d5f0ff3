/*
 * Turns the arguments of a RelatedObjects function call into a path of object-type steps and an
 * optional selection filter. Parse accepts either up to three positional arguments (object type,
 * qualifiers, direction) or a single dictionary or JSON object, which ParseConfiguration turns
 * into JSON text with the ToJson expression function and reads with Newtonsoft.Json. The object
 * form holds either a Path array of step objects or the same three keys at top level, but not
 * both, plus an optional Filter. Property names match ignoring case, and each rejected shape
 * throws a CalculationException with the InvalidFunctionParameters code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

/// <summary>
/// One hop of a related-objects path; Qualifiers is null when no qualifier was given, and the
/// parsers default Direction to Any.
/// </summary>
internal sealed class RelatedObjectsPathStep
{
   public string ObjectType { get; }

   public IReadOnlyList<string> Qualifiers { get; }

   public RelatedObjectsDirection Direction { get; }

   public RelatedObjectsPathStep(string objectType, IReadOnlyList<string> qualifiers, RelatedObjectsDirection direction)
   {
      ObjectType = objectType;
      Qualifiers = qualifiers;
      Direction = direction;
   }
}

/// <summary>
/// Built only through the private constructor from Parse, so Path always holds at least one step,
/// and Filter is null in the positional form.
/// </summary>
internal sealed class RelatedObjectsDescriptor
{
   public IReadOnlyList<RelatedObjectsPathStep> Path { get; }
   public SelectionConfiguration Filter { get; }

   private RelatedObjectsDescriptor(
      IReadOnlyList<RelatedObjectsPathStep> path,
      SelectionConfiguration filter)
   {
      Path = path;
      Filter = filter;
   }

   /// <summary>
   /// The first argument is evaluated to pick the form: a dictionary or JObject sends its
   /// unevaluated expression to ParseConfiguration, and the other arguments are not read; anything
   /// else is the object type, so RelatedObjects("Order", "Main") gives one step with qualifiers
   /// ["Main"] and direction Any.
   /// </summary>
   public static RelatedObjectsDescriptor Parse(ExpressionBuilder builder, Function function)
   {
      if (function?.Expressions == null || function.Expressions.Length == 0)
         throw new CalculationException(
            "RelatedObjects requires at least one argument",
            Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);

      var argumentCount = function.Expressions.Length;
      // This runs before the form is known, so four or more arguments are rejected even when the
      // first one is a configuration object.
      if (argumentCount < 1 || argumentCount > 3)
         throw new CalculationException(
            "RelatedObjects accepts one to three arguments in short form",
            Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);

      var firstArgument = builder.EvaluateExpression(function.Expressions[0]);
      if (firstArgument is IDictionary || firstArgument is JObject)
         return ParseConfiguration(builder, function.Expressions[0]);

      var objectType = ConvertToRequiredString(firstArgument, "ObjectType");
      var qualifiers = function.Expressions.Length > 1
         ? ParseQualifiers(builder.EvaluateExpression(function.Expressions[1]))
         : null;
      var direction = function.Expressions.Length > 2
         ? ParseDirection(builder.EvaluateExpression(function.Expressions[2]))
         : RelatedObjectsDirection.Any;

      return new RelatedObjectsDescriptor(
         new[] { new RelatedObjectsPathStep(objectType, qualifiers, direction) },
         null);
   }

   private static RelatedObjectsDescriptor ParseConfiguration(
      ExpressionBuilder builder,
      LogicalExpression configurationExpression)
   {
      // The expression is evaluated again inside ToJson so that dictionaries and JObjects both
      // arrive as JSON text; blank text is treated as not an object.
      var configurationJson = Convert.ToString(
         builder.EvaluateExpression($"ToJson({configurationExpression})"),
         CultureInfo.InvariantCulture);
      if (string.IsNullOrWhiteSpace(configurationJson))
      {
         throw new CalculationException(
            "RelatedObjects configuration must be an object",
            Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
      }

      var configuration = JsonConvert.DeserializeObject<JObject>(configurationJson);
      if (configuration is null)
         throw new CalculationException(
            "RelatedObjects configuration must be an object",
            Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);

      // Reads one Path element with the same ObjectType, Qualifier and Direction keys as the
      // top-level form; elements that are not objects are rejected.
      RelatedObjectsPathStep ParsePathStep(JToken token)
      {
         if (token is not JObject stepObject)
            throw new CalculationException(
               "Each RelatedObjects Path item must be an object",
               Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);

         var objectType = ConvertToRequiredString(GetProperty(stepObject, "ObjectType"), "Path.ObjectType");
         var qualifiers = ParseQualifiers(GetProperty(stepObject, "Qualifier"));
         var direction = ParseDirection(GetProperty(stepObject, "Direction"));
         return new RelatedObjectsPathStep(objectType, qualifiers, direction);
      }

      var path = GetProperty(configuration, "Path");
      // A Path holding JSON null counts as absent, so {"Path": null, "ObjectType": "X"} falls
      // through to the top-level form, while HasProperty counts a short-form key even when its
      // value is null.
      var hasPath = path != null && path.Type != JTokenType.Null;
      var hasShortForm = HasProperty(configuration, "ObjectType") || HasProperty(configuration, "Qualifier") ||
                        HasProperty(configuration, "Direction");
      if (hasPath && hasShortForm)
      {
         throw new CalculationException(
            "RelatedObjects Path cannot be combined with ObjectType, Qualifier, or Direction",
            Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
      }

      IReadOnlyList<RelatedObjectsPathStep> parsedPath;
      if (hasPath)
      {
         // An object or an empty array fails here instead of producing a descriptor with no steps.
         if (path.Type != JTokenType.Array || !path.HasValues)
         {
            throw new CalculationException(
               "RelatedObjects Path must be a non-empty array",
               Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
         }

         parsedPath = path.Values<JToken>().Select(ParsePathStep).ToArray();
      }
      else
      {
         var objectType = ConvertToRequiredString(GetProperty(configuration, "ObjectType"), "ObjectType");
         var qualifiers = ParseQualifiers(GetProperty(configuration, "Qualifier"));
         var direction = ParseDirection(GetProperty(configuration, "Direction"));
         parsedPath = new[] { new RelatedObjectsPathStep(objectType, qualifiers, direction) };
      }

      var filter = GetProperty(configuration, "Filter");
      // Filter is optional; a missing key or JSON null leaves the selection null, and any other
      // token is converted with JToken.ToObject.
      var selection = filter == null || filter.Type == JTokenType.Null
         ? null
         : filter.ToObject<SelectionConfiguration>();

      return new RelatedObjectsDescriptor(parsedPath, selection);
   }

   /// <summary>
   /// Returns the first property value whose name matches ignoring case, or null when none does; a
   /// key set to JSON null gives a null-typed token, which the callers treat like a missing key.
   /// </summary>
   private static JToken GetProperty(JObject configuration, string propertyName)
   {
      return configuration.Properties()
         .FirstOrDefault(property => string.Equals(property.Name, propertyName, StringComparison.InvariantCultureIgnoreCase))
         ?.Value;
   }

   private static bool HasProperty(JObject configuration, string propertyName)
   {
      return configuration.Properties().Any(property =>
         string.Equals(property.Name, propertyName, StringComparison.InvariantCultureIgnoreCase));
   }

   /// <summary>
   /// A JValue yields its underlying value formatted invariantly, another token its JSON text, JSON
   /// null gives null, and other values go through Convert.ToString; null or blank results throw
   /// with parameterName in the message, so 42 becomes "42" but "  " fails.
   /// </summary>
   private static string ConvertToRequiredString(object value, string parameterName)
   {
      var result = value is JValue jValue
         ? Convert.ToString(jValue.Value, CultureInfo.InvariantCulture)
         : value is JToken token
            ? token.Type == JTokenType.Null ? null : token.ToString()
            : Convert.ToString(value, CultureInfo.InvariantCulture);

      if (string.IsNullOrWhiteSpace(result))
      {
         throw new CalculationException(
            $"RelatedObjects {parameterName} must be a non-empty string",
            Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
      }

      return result;
   }

   /// <summary>
   /// Returns null for no qualifier, otherwise one entry per qualifier, each required to be
   /// non-blank.
   /// </summary>
   private static string[] ParseQualifiers(object value)
   {
      if (value == null || value is JValue { Type: JTokenType.Null })
         return null;

      if (value is JArray array)
      {
         return array.Values<JToken>()
            .Select(token => ConvertToRequiredString(token, "Qualifier"))
            .ToArray();
      }

      if (value is JToken token)
      {
         if (token is not JValue)
            throw new CalculationException(
               "RelatedObjects Qualifier must be a string, an array of strings, or null",
               Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
         // A JValue is unwrapped to its plain value and parsed again, so the JSON string "A"
         // becomes ["A"].
         return ParseQualifiers(token.Type == JTokenType.Null ? null : token.ToObject<object>());
      }

      // Checked before the IEnumerable branch because a string is itself enumerable and would
      // otherwise split into one qualifier per character.
      if (value is string)
         return new[] { ConvertToRequiredString(value, "Qualifier") };

      // A dictionary is also IEnumerable, so it has to be rejected before the enumerable branch
      // flattens it.
      if (value is IDictionary)
      {
         throw new CalculationException(
            "RelatedObjects Qualifier must be a string, an array of strings, or null",
            Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
      }

      if (value is IEnumerable enumerable)
      {
         return enumerable.Cast<object>()
            .Select(item => ConvertToRequiredString(item, "Qualifier"))
            .ToArray();
      }

      return new[] { ConvertToRequiredString(value, "Qualifier") };
   }

   /// <summary>
   /// Null or JSON null means Any; JSON tokens are unwrapped and parsed again; other values are
   /// matched against the enum names ignoring case, so "any" yields Any.
   /// </summary>
   private static RelatedObjectsDirection ParseDirection(object value)
   {
      if (value == null || value is JValue { Type: JTokenType.Null })
         return RelatedObjectsDirection.Any;

      if (value is JToken token)
      {
         if (token is not JValue)
            throw new CalculationException(
               "RelatedObjects Direction must be one of Any, Outgoing, or Incoming",
               Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
         return ParseDirection(token.Type == JTokenType.Null ? null : token.ToObject<object>());
      }

      var direction = Convert.ToString(value, CultureInfo.InvariantCulture);
      var supportedValues = Enum.GetNames<RelatedObjectsDirection>();
      // Checking the declared names first keeps Enum.Parse from accepting numeric text such as
      // "1", which it would otherwise convert.
      if (supportedValues.Any(name => string.Equals(name, direction, StringComparison.OrdinalIgnoreCase)))
         return Enum.Parse<RelatedObjectsDirection>(direction, true);

      throw new CalculationException(
         "RelatedObjects Direction must be one of Any, Outgoing, or Incoming",
         Selvano.Utils.ExceptionCodes.InvalidFunctionParameters);
   }
}
