/*
 * Lets calculation expressions read and modify a dictionary held as the context root.
 * RegisterDictionaryTypeToFunctionLibrary is generic over the context type and key type, and it
 * takes a key converter. Every registered member casts the root with AsDictionary and passes each
 * evaluated key through that converter before touching the dictionary. The instance overrides look
 * in the base context first and fall back to the dictionary, so dictionary entries can be read as
 * plain identifiers or called as functions. They also support index lookups with one key or an
 * array of keys.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Context
{
    public class DictionaryCalculationContext : BaseContext, IMutableConstant
    {
        public static void RegisterToFunctionLibrary()
        {
            // Registers with object keys and uses ConvertToMostPreciseType as the key converter.
            RegisterDictionaryTypeToFunctionLibrary<DictionaryCalculationContext, object>(Functions.ConvertToMostPreciseType);
        }

        /// <summary>
        /// Shared by any context type whose root is an IDictionary&lt;T, object&gt;.
        /// keyConverterFunc is applied to every key coming from an expression, so lookups, inserts
        /// and removals all use the same key form.
        /// </summary>
        public static void RegisterDictionaryTypeToFunctionLibrary<TContextType, T>(Func<object, T> keyConverterFunc)
        {
            FunctionLibrary.Instance.RegisterProperties<TContextType>(
                Property("Count", context => (long)(AsDictionary<TContextType, T>(context).Count)),
                Property("Keys", context => AsDictionary<TContextType, T>(context).Keys.ToArray()),
                Property("Values", context => AsDictionary<TContextType, T>(context).Values.ToArray())
            );
            // Add, Set and Extend return the dictionary itself, not a copy, so further calls act
            // on the same instance.
            FunctionLibrary.Instance.RegisterFunctions<TContextType>(
                Function("ToArray", context => Functions.ConvertToHierarchicalObject(AsDictionary<TContextType, T>(context))),
                Function("Get", new[] { new FunctionDefinition.ParameterDefinition("key") }, (context, args) =>
                {
                    var dictionary = AsDictionary<TContextType, T>(context);
                    var key = context.EvaluateChildExpression(args.Parameters[0]);
                    // Uses the indexer, so a missing key is not turned into EmptyResult the way
                    // TryGetValue below does it.
                    var result = dictionary[keyConverterFunc.Invoke(key)];
                    return result;
                }),
                Function("Add", new[] { Variadic(Parameter("key"), Parameter("value")) }, (context, args) =>
                {
                    var dictionary = AsDictionary<TContextType, T>(context);
                    // Arguments are read as key, value, key, value and so on. An odd count is
                    // rejected before any pair is added, so the dictionary is not partly updated.
                    if (args.Parameters.Length % 2 == 1)
                    {
                        throw new CalculationException("Add() takes even number of arguments");
                    }
                    for (var i = 0; i < args.Parameters.Length; i += 2)
                    {
                        var key = context.EvaluateChildExpression(args.Parameters[i]);
                        var value = context.EvaluateChildExpression(args.Parameters[i + 1]);
                        // Uses IDictionary.Add, which by that interface's contract fails on an
                        // existing key. Set below overwrites instead.
                        dictionary.Add(keyConverterFunc.Invoke(key), value);
                    }
                    return dictionary;
                }),
                Function("Set", new[] { Variadic(Parameter("key"), Parameter("value")) }, (context, args) =>
                {
                    var dictionary = AsDictionary<TContextType, T>(context);
                    if (args.Parameters.Length % 2 == 1)
                    {
                        throw new CalculationException("Set() takes even number of arguments");
                    }
                    for (var i = 0; i < args.Parameters.Length; i += 2)
                    {
                        var key = context.EvaluateChildExpression(args.Parameters[i]);
                        var value = context.EvaluateChildExpression(args.Parameters[i + 1]);
                        dictionary[keyConverterFunc.Invoke(key)] = value;
                    }
                    return dictionary;
                }),
                Function("ContainsKey", new[] { Parameter("key") }, (context, args) =>
                {
                    var dictionary = AsDictionary<TContextType, T>(context);
                    var key = context.EvaluateChildExpression(args.Parameters[0]);
                    return dictionary.ContainsKey(keyConverterFunc.Invoke(key));
                }),
                Function("TryGetValue", new[] { Parameter("key") }, (context, args) =>
                {
                    var dictionary = AsDictionary<TContextType, T>(context);
                    var key = context.EvaluateChildExpression(args.Parameters[0]);
                    object value;
                    if (!dictionary.TryGetValue(keyConverterFunc.Invoke(key), out value))
                    {
                        // A missing key yields EmptyResult.Instance instead of throwing.
                        value = EmptyResult.Instance;
                    }
                    return value;
                }),
                Function("Remove", new[] { Parameter("key") }, (context, args) =>
                {
                    var dictionary = AsDictionary<TContextType, T>(context);
                    var key = context.EvaluateChildExpression(args.Parameters[0]);
                    // Returns whether a key was actually removed.
                    return dictionary.Remove(keyConverterFunc.Invoke(key));
                }),
                Function("Extend", new[] { Parameter("other") }, (context, args) =>
                {
                    var dictionary = AsDictionary<TContextType, T>(context);
                    var others = context.EvaluateChildExpression(args.Parameters[0]);
                    // The argument is turned into an array, and single objects are wrapped
                    // automatically, so one dictionary or a list of them both work. Items are
                    // merged in order with indexer assignment, so a later key overwrites an
                    // earlier one or an existing entry.
                    others.ConvertToArray(convertObjectToArrayAutomatically: true).Each((otherItem) =>
                    {
                        if (otherItem is IDictionary<string, object>)
                        {
                            ((IDictionary<string, object>)otherItem).Each(item => dictionary[keyConverterFunc.Invoke(item.Key)] = item.Value);
                        }
                        else if (otherItem is IDictionary<object, object>)
                        {
                            ((IDictionary<object, object>)otherItem).Each(item => dictionary[keyConverterFunc.Invoke(item.Key)] = item.Value);
                        }
                        else
                        {
                            HierarchicalArray otherContext;
                            // Values whose context array carries a HierarchicalArray context are
                            // replaced by that context wrapped in a one-element array before
                            // conversion to a dictionary.
                            if (Functions.GetContextArray(otherItem, out var items, out otherContext) && otherContext != null)
                            {
                                otherItem = new[] { otherContext };
                            }
                            otherItem.ConvertToObjectDictionary(true).Each(item => dictionary[keyConverterFunc.Invoke(item.Key)] = item.Value);
                        }
                    });
                    return dictionary;
                }),
                Function("Clone", context => new ConcurrentDictionary<T, object>(AsDictionary<TContextType, T>(context)))
            );
        }

        /// <summary>
        /// Assumes the root was built with object keys. This matches the converter used by the
        /// instance overrides below.
        /// </summary>
        private IDictionary<object, object> Dictionary => (IDictionary<object, object>)Root;

        public DictionaryCalculationContext(BaseContext parent)
            : base(parent)
        {
        }

        public static bool EvaluateCustomProperty<T>(BaseContext context, IDictionary<T, object> dictionary, string name, Func<object, T> keyConverterFunc, out object result)
        {
            // Prefers the identifier's original name when one is set, so a key is looked up by
            // that name instead of by name.
            if (dictionary.TryGetValue(keyConverterFunc.Invoke(context.CurrentIdentifier?.OriginalName ?? name), out result))
            {
                return true;
            }
            return false;
        }

        public override bool EvaluateProperty(string name, out object result)
        {
            // Properties registered for this type, such as Count, are checked first. A dictionary
            // key with the same name as one of them cannot be read as a property.
            if (!base.EvaluateProperty(name, out result))
            {
                return EvaluateCustomProperty(this, Dictionary, name, Functions.ConvertToMostPreciseType, out result);
            }
            return true;
        }

        public static bool EvaluateCustomFunction<T>(BaseContext context, IDictionary<T, object> dictionary, string name, FunctionArgs args, Func<object, T> keyConverterFunc, out object result)
        {
            // The stored value must exist, and TestAndEvaluateVariableExpression must also succeed
            // for it. Only then is the call treated as handled.
            if (dictionary.TryGetValue(keyConverterFunc.Invoke(context.CurrentIdentifier?.OriginalName ?? name), out result)
                    && TestAndEvaluateVariableExpression(context, name, ref result, args))
            {
                return true;
            }
            return false;
        }

        public override bool EvaluateFunction(string name, FunctionArgs args, out object result)
        {
            if (!base.EvaluateFunction(name, args, out result))
            {
                return EvaluateCustomFunction(this, Dictionary, name, args, Functions.ConvertToMostPreciseType, out result);
            }
            return true;
        }

        public override object PerformLookup(object value, object lookupObject)
        {
            return PerformLookup(this, value, lookupObject, Dictionary, Functions.ConvertToMostPreciseType);
        }

        public static object PerformLookup<T>(BaseContext context, object value, object lookupObject, IDictionary<T, object> dictionary, Func<object, T> keyConverterFunc)
        {
            // Accepts exactly one index. A null index or more than one index throws.
            var indexes = lookupObject.GetContextArray();
            if (indexes == null || indexes.Length > 1)
            {
                throw new CalculationException($"Unsupported indexing for a dictionary {lookupObject}");
            }
            // If that one index is itself an array, one value is returned per element, in the same
            // order. For example, the keys "a" and "b" give a two-element array.
            var indexArray = indexes[0].GetContextArray();
            if (indexArray == null)
            {
                return dictionary[keyConverterFunc.Invoke(indexes[0])];
            }
            else
            {
                return indexArray.Select(item => dictionary[keyConverterFunc.Invoke(item)]).ToArray();
            }
        }

        public static Func<object, object> GetCloneConstantFunction()
        {
            // Hands DeepCloneCalculationObject out as a delegate for cloning constants.
            return DeepCloneCalculationObject;
        }

        internal static IDictionary<T, object> AsDictionary<TContextType, T>(BaseContext context)
        {
            // A direct cast of the root. A root that is not an IDictionary<T, object> throws here.
            return (IDictionary<T, object>)context.Root;
        }
    }
}
