/*
 * Lets expressions read and change a dictionary held as the context root. Registration adds Count,
 * Keys and Values plus functions such as Get, Add, Set, Remove and Extend. The generic
 * registration and the static PerformLookup, EvaluateCustomProperty and EvaluateCustomFunction
 * take the dictionary's key type and a key converter, so other context types can reuse them. Every
 * key passes through that converter before it touches the dictionary, and this class itself uses
 * object keys with Functions.ConvertToMostPreciseType. Member names that are not built-ins fall
 * through to dictionary entries, and indexing goes through PerformLookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
  public class DictionaryCalculationContext : BaseContext
  {
    #region RegisterToFunctionLibrary

    public static void RegisterToFunctionLibrary()
    {
      RegisterDictionaryTypeToFunctionLibrary(typeof(DictionaryCalculationContext), Functions.ConvertToMostPreciseType);
    }

    /// <summary>
    /// type is the context type the members are registered under, and T is the key type of its root
    /// dictionary. GetDictionary&lt;T&gt; casts Root to IDictionary&lt;T, object&gt;, so the two
    /// must match or the cast fails when a member is called.
    /// </summary>
    public static void RegisterDictionaryTypeToFunctionLibrary<T>(Type type, Func<object, T> keyConverterFunc)
    {
      FunctionLibrary.Instance
        .RegisterProperties(
          new BuiltInProperty(type, "Count", (context) => GetDictionary<T>(context).Count),
          new BuiltInProperty(type, "Keys", (context) => GetDictionary<T>(context).Keys.ToArray()),
          new BuiltInProperty(type, "Values", (context) => GetDictionary<T>(context).Values.ToArray())
        )
        .RegisterFunctions(
          new BuiltInFunction(
            functionType: type,
            functionName: "ToArray",
            function: (context, args) => Functions.ConvertToHierarchicalObject(GetDictionary<T>(context))),

          new BuiltInFunction(
            functionType: type,
            functionName: "Get",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("key", true) },
            function: (context, args) =>
            {
              var dictionary = GetDictionary<T>(context);
              var key = context.EvaluateChildExpression(args.Parameters[0]);
              // A missing key makes the IDictionary indexer throw KeyNotFoundException.
              // TryGetValue is the non-throwing form.
              return dictionary[keyConverterFunc(key)];
            }),

          new BuiltInFunction(
            functionType: type,
            functionName: "Add",
            parameters: new[] { new FunctionDefinition.ParameterDefinition(null, true, true, new[] { new FunctionDefinition.ParameterDefinition("key", true), new FunctionDefinition.ParameterDefinition("value", true) }) },
            function: (context, args) =>
            {
              var dictionary = GetDictionary<T>(context);
              // Arguments are read as consecutive key/value pairs, so an odd count is rejected
              // before any entry is added.
              if (args.Parameters.Length % 2 == 1) throw new CalculationException("Add() takes even number of arguments");
              for (var i = 0; i < args.Parameters.Length; i += 2)
              {
                var key = context.EvaluateChildExpression(args.Parameters[i]);
                var value = context.EvaluateChildExpression(args.Parameters[i + 1]);
                // IDictionary.Add throws on a key that is already present, so pairs added before a
                // duplicate stay in the dictionary. The same dictionary instance is returned.
                dictionary.Add(keyConverterFunc(key), value);
              }
              return dictionary;
            }),

          new BuiltInFunction(
            functionType: type,
            functionName: "Set",
            parameters: new[] { new FunctionDefinition.ParameterDefinition(null, true, true, new[] { new FunctionDefinition.ParameterDefinition("key", true), new FunctionDefinition.ParameterDefinition("value", true) }) },
            function: (context, args) =>
            {
              var dictionary = GetDictionary<T>(context);
              if (args.Parameters.Length % 2 == 1) throw new CalculationException("Set() takes even number of arguments");
              for (var i = 0; i < args.Parameters.Length; i += 2)
              {
                var key = context.EvaluateChildExpression(args.Parameters[i]);
                var value = context.EvaluateChildExpression(args.Parameters[i + 1]);
                // Unlike Add, the indexer overwrites an existing key, so Set("a", 1, "a", 2)
                // leaves "a" mapped to 2.
                dictionary[keyConverterFunc(key)] = value;
              }
              return dictionary;
            }),

          new BuiltInFunction(
            functionType: type,
            functionName: "ContainsKey",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("key", true) },
            function: (context, args) =>
            {
              var dictionary = GetDictionary<T>(context);
              var key = context.EvaluateChildExpression(args.Parameters[0]);
              return dictionary.ContainsKey(keyConverterFunc(key));
            }),

          new BuiltInFunction(
            functionType: type,
            functionName: "TryGetValue",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("key", true) },
            function: (context, args) =>
            {
              var dictionary = GetDictionary<T>(context);
              var key = context.EvaluateChildExpression(args.Parameters[0]);
              // A missing key yields EmptyResult.Instance instead of throwing.
              return dictionary.TryGetValue(keyConverterFunc(key), out var value) ? value : EmptyResult.Instance;
            }),

          new BuiltInFunction(
            functionType: type,
            functionName: "Remove",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("key", true) },
            function: (context, args) =>
            {
              var dictionary = GetDictionary<T>(context);
              var key = context.EvaluateChildExpression(args.Parameters[0]);
              // Returns whether a key was removed. A missing key gives false.
              return dictionary.Remove(keyConverterFunc(key));
            }),

          new BuiltInFunction(
            functionType: type,
            functionName: "Extend",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("other", true) },
            function: (context, args) =>
            {
              var dictionary = GetDictionary<T>(context);
              var other = context.EvaluateChildExpression(args.Parameters[0]);
              // other is flattened into items, and each item's entries are copied with the
              // indexer. Later items therefore overwrite earlier keys as well as keys already in
              // the dictionary.
              Functions.ConvertToArray(other, true, false).Each(otherItem =>
              {
                switch (otherItem)
                {
                  case IDictionary<string, object> stringObjectDictionary:
                    stringObjectDictionary.Each(item => dictionary[keyConverterFunc(item.Key)] = item.Value);
                    break;
                  case IDictionary<object, object> objectObjectDictionary:
                    objectObjectDictionary.Each(item => dictionary[keyConverterFunc(item.Key)] = item.Value);
                    break;
                  default:
                    // Other values go through GetContextArray. When it gives a hierarchical array,
                    // that array is wrapped in a one-element array before conversion to a
                    // dictionary.
                    if (Functions.GetContextArray(otherItem, out _, out var hierarchicalArray))
                    {
                      if (hierarchicalArray != null)
                        otherItem = new object[] { hierarchicalArray };
                    }
                    Functions.ConvertToObjectDictionary(otherItem, true, false, false).Each(item => dictionary[keyConverterFunc(item.Key)] = item.Value);
                    break;
                }
              });
              return dictionary;
            }
          ));
    }

    #endregion

    #region Properties

    /// <summary>
    /// The root cast to object keys, used by the instance overrides. It matches the key type this
    /// class registers with.
    /// </summary>
    private IDictionary<object, object> Dictionary
    {
      get { return (IDictionary<object, object>)Root; }
    }

    #endregion

    #region Constructor

    public DictionaryCalculationContext(BaseContext parent) : base(parent)
    {
    }

    #endregion

    #region Lazy evaluation of properties and functions

    public static bool EvaluateCustomProperty<T>(BaseContext context, IDictionary<T, object> dictionary, string name, Func<object, T> keyConverterFunc, out object result)
    {
      // Prefers the identifier's original spelling when the context has a current identifier, and
      // falls back to name otherwise.
      var key = context.CurrentIdentifier?.OriginalName ?? name;
      if (dictionary.TryGetValue(keyConverterFunc(key), out result))
        return true;

      return false;
    }

    public override bool EvaluateProperty(string name, out object result)
    {
      // Base evaluation runs first, so a registered built-in such as Count wins over a dictionary
      // entry with the same key.
      return
        base.EvaluateProperty(name, out result) ||
        EvaluateCustomProperty(this, Dictionary, name, Functions.ConvertToMostPreciseType, out result);
    }

    public static bool EvaluateCustomFunction<T>(BaseContext context, IDictionary<T, object> dictionary, string name, FunctionArgs args, Func<object, T> keyConverterFunc, out object result)
    {
      var key = context.CurrentIdentifier?.OriginalName ?? name;
      // Succeeds only when the key exists and TestAndEvaluateVariableExpression also returns true
      // for the stored value.
      if (dictionary.TryGetValue(keyConverterFunc(key), out result) &&
        TestAndEvaluateVariableExpression(context, name, ref result, args))
        return true;

      return false;
    }

    public override bool EvaluateFunction(string name, FunctionArgs args, out object result)
    {
      return 
        base.EvaluateFunction(name, args, out result) ||
        EvaluateCustomFunction(this, Dictionary, name, args, Functions.ConvertToMostPreciseType, out result);
    }

    public override object PerformLookup(object value, object lookupObject)
    {
      return PerformLookup(this, value, lookupObject, Dictionary, Functions.ConvertToMostPreciseType);
    }

    public static object PerformLookup<T>(BaseContext context, object value, object lookupObject, IDictionary<T, object> dictionary, Func<object, T> keyConverterFunc)
    {
      var contextArray = Functions.GetContextArray(lookupObject);
      // Dictionary indexing takes exactly one index. A null index or more than one element is
      // rejected.
      if (contextArray == null || contextArray.Length < 0 || contextArray.Length > 1)
      {
        throw new CalculationException($"Unsupported indexing for a dictionary {lookupObject}");
      }

      var keyArray = Functions.GetContextArray(contextArray[0]);
      // If the single index is itself an array, each element is looked up and the values come back
      // as an array in the same order. Any missing key throws from the indexer.
      if (keyArray != null)
        return keyArray.Select(item => dictionary[keyConverterFunc(item)]).ToArray();
      var key = contextArray[0];
      return dictionary[keyConverterFunc(key)];
    }

    #endregion

    #region Helpers

    internal static IDictionary<T, object> GetDictionary<T>(BaseContext context)
    {
      return (IDictionary<T, object>)context.Root;
    }

    #endregion
  }
}
