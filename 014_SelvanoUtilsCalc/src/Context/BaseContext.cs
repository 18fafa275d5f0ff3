/*
 * Registers the expression language's built-in functions and properties with the shared
 * FunctionLibrary singleton. Each BuiltInFunction pairs a name and parameter definitions with a
 * lambda that receives the calling context and the argument expressions, and evaluates only the
 * arguments it reads, through EvaluateChildExpression. Functions that aggregate or reorder nested
 * arrays hand the walk to ReplaceLeafValues or ModifyArray and supply a per-item lambda. Functions
 * that act on a chained value read context.Root. The method logs configuration, registers all
 * functions, then the common properties, and adds four library-listing properties only when its
 * boolean argument is false.
 */
using Accord.Statistics.Filters;
using Antlr4.Runtime;
using Selvano.Utils.Calc.ErrorHandling;
using Selvano.Utils.Calc.Extensions;
using Selvano.Utils.Calc.ParameterDefinitions;
using Selvano.Utils.Exceptions;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Accord.MachineLearning;
using Selvano.Utils.Integration;

namespace Selvano.Utils.Calc.Context
{
    public abstract partial class BaseContext : IEvaluator
    {
        /// <summary>
        /// The lambdas registered here are reached only through FunctionLibrary lookups, so this
        /// must run before any expression that uses these names is evaluated. The boolean argument
        /// has one effect: when it is true, the four properties that list the library's own
        /// functions and properties are not registered.
        /// </summary>
        public static void RegisterToFunctionLibrary(bool fromProcessAnalyzerCore)
        {
            // Writes the current settings and the executing assembly's full name to the log before
            // any function is registered.
            Log.WriteConfigurationToLog(Selvano.Utils.Calc.Properties.Settings.Default.Properties, Assembly.GetExecutingAssembly().FullName);

            // All functions go in one array. Round appears twice, once with two parameters (value
            // and precision) and once with only precision, so a name can be registered more than
            // once with different parameter lists.
            FunctionLibrary.Instance.RegisterFunctions(new[] {
                new BuiltInFunction(typeof(BaseContext), "Catch", new[] {
                new FunctionDefinition.ParameterDefinition("expression", true, true),
                new FunctionDefinition.ParameterDefinition("resultIfException")
                },
                 (context, args) =>
                 {
                     // Catch evaluates every argument except the last, in order, and returns the
                     // value of the last one evaluated; the final argument is the fallback. For
                     // Catch(a, b, fallback) with no exception, a and b are evaluated and b's
                     // value is returned, while fallback is never evaluated.
                     try
                     {
                         // With only one argument, Take(0) yields nothing, so null is returned and
                         // that single argument, the fallback, is never evaluated.
                         object result = null;
                         foreach (var parameter in args.Parameters.Take(args.Parameters.Length - 1))
                         {
                             result = context.EvaluateChildExpression(parameter);
                         }
                         return result;
                     }
                     catch (ReturnException)
                     {
                         // A ReturnException passes through unchanged so that a return inside the
                         // guarded expression still leaves the enclosing evaluation instead of
                         // being swallowed and replaced by the fallback value.
                         throw;
                     }
                     catch (CalculationException)
                     {
                         // Calculation errors are the expected failure case: the fallback is
                         // evaluated and returned with no message logged. The fallback evaluation
                         // is not guarded, so an exception it raises leaves Catch.
                         return context.EvaluateChildExpression(args.Parameters[args.Parameters.Length - 1]);
                     }
                     catch (Exception e)
                     {
                         // Any other exception is reported twice, once as a general message with
                         // the internal error code and once with the exception's details, before
                         // the fallback is evaluated and returned just as for a calculation error.
                         ProgressHelper.AddMessage("Non-calculation exception was caught while evaluating an expression", ErrorCode.Internal_error_while_evaluating_expression_language_expressions);
                         ProgressHelper.AddMessageForException(e);
                         return context.EvaluateChildExpression(args.Parameters[args.Parameters.Length - 1]);
                     }
                 }),
                new BuiltInFunction(typeof(BaseContext), "Abs", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Abs(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Acos", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Acos(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Asin", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Asin(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Atan", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Atan(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Ceiling", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Ceiling(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Cos", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Cos(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Exp", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Exp(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Floor", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Floor(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "IEEERemainder", parameters: new[] { new FunctionDefinition.ParameterDefinition("number"), new FunctionDefinition.ParameterDefinition("y") }, function: (context, args) => Math.IEEERemainder(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture), Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Log", parameters: new[] { new FunctionDefinition.ParameterDefinition("number"), new FunctionDefinition.ParameterDefinition("newBase") }, function: (context, args) => Math.Log(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture), Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Log10", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Log10(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Pow", parameters: new[] { new FunctionDefinition.ParameterDefinition("number"), new FunctionDefinition.ParameterDefinition("power") }, function: (context, args) => Math.Pow(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture), Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Round", parameters: new[] { new FunctionDefinition.ParameterDefinition("number"), new FunctionDefinition.ParameterDefinition("precision") }, function: (context, args) => Round(context, context.EvaluateChildExpression(args.Parameters[0]), context.EvaluateChildExpression(args.Parameters[1]))),
                new BuiltInFunction(typeof(BaseContext), "Round", parameters: new[] { new FunctionDefinition.ParameterDefinition("precision") }, function: (context, args) =>
                {
                    // The one-argument Round rounds the chained value: context.Root is used as the
                    // value to round, and only the precision comes from an argument.
                    object array = context.Root;
                    // The precision is evaluated after Root is read; both go to the same Round
                    // helper the two-argument overload uses, so both overloads round identically.
                    object precision = context.EvaluateChildExpression(args.Parameters[0]);
                    return Round(context, array, precision);
                }),
                new BuiltInFunction(typeof(BaseContext), "Sign", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Sign(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Sin", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Sin(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Sqrt", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Sqrt(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Tan", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Tan(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "Truncate", parameters: new[] { new FunctionDefinition.ParameterDefinition("number") }, function: (context, args) => Math.Truncate(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))),
                new BuiltInFunction(typeof(BaseContext), "If", parameters: new[] { new FunctionDefinition.ParameterDefinition("condition"), new FunctionDefinition.ParameterDefinition("trueExpression"), new FunctionDefinition.ParameterDefinition("falseExpression") }, function: (context, args) => Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture) ? context.EvaluateChildExpression(args.Parameters[1]) : context.EvaluateChildExpression(args.Parameters[2])),
                new BuiltInFunction(typeof(BaseContext), "Let", parameters: new[] { new FunctionDefinition.ParameterDefinition(null, true, true, new[] { new FunctionDefinition.ParameterDefinition("name"), new FunctionDefinition.ParameterDefinition("value") }) },
                    function: (context, args) =>
                    {
                        // Let and Set differ only in the boolean given to ModifyVariable: true
                        // here, false in Set. Their single parameter definition contains a nested
                        // name and value pair, and ModifyVariable fills result through the ref
                        // argument.
                        object result = null;
                        context.ModifyVariable(args, ref result, true);
                        return result;
                    }),
                new BuiltInFunction(typeof(BaseContext), "Set", parameters: new[] { new FunctionDefinition.ParameterDefinition(null, true, true, new[] { new FunctionDefinition.ParameterDefinition("name"), new FunctionDefinition.ParameterDefinition("value") }) },
                    function: (context, args) =>
                    {
                        // Same call as Let with the boolean set to false; result is whatever
                        // ModifyVariable assigns through ref.
                        object result = null;
                        context.ModifyVariable(args, ref result, false);
                        return result;
                    }),
                new BuiltInFunction(typeof(BaseContext), "Def",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("name"),
                        new FunctionDefinition.ParameterDefinition("parameters",false,true),
                        new FunctionDefinition.ParameterDefinition("expression") },
                    function: (context, args) =>
                    {
                        // The first argument gives the function name (null stays null thanks to
                        // the null-conditional ToString). Every argument between the first and the
                        // last is evaluated and turned into a parameter name. For Def("f", "a",
                        // "b", body) the name is "f" and the parameter names are ["a", "b"].
                        var name = context.EvaluateChildExpression(args.Parameters[0])?.ToString();
                        var parameterNames = new List<string>();
                        // The loop runs from index 1 up to, but not including, the last index, so
                        // with only a name and a body no parameter names are collected and the
                        // list stays empty.
                        for (var i = 1; i < args.Parameters.Length - 1; i++)
                        {
                            parameterNames.Add(context.EvaluateChildExpression(args.Parameters[i]).ToString());
                        }
                        // The last argument is handed over as the argument node itself, not as an
                        // evaluated value, so the body is not run here; the fourth argument to
                        // SetFunction is false.
                        return context.SetFunction(name, parameterNames, args.Parameters[args.Parameters.Length - 1], false);
                    }),
                new BuiltInFunction(typeof(BaseContext), "Average",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("defaultValue",false,false)
                        },
                    function: (context, args) =>
                    {
                        // The source is evaluated first, then the optional default. The default is
                        // evaluated once, before any averaging, even if every item has data.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                        return context.ReplaceLeafValues(obj, 1, item =>
                        {
                            // Each item ReplaceLeafValues passes at level 1 is unwrapped first;
                            // only a non-empty collection is averaged, and any scalar or empty
                            // collection yields defValue, which is null when the second argument
                            // is omitted.
                            var value = Functions.SafeGetPrimitiveObject(item);

                            if (value is ICollection coll && coll.Count > 0)
                            {

                                var values = coll.Cast<object>().ToArray();
                                // The first element's type picks the averaging mode for the whole
                                // collection, so later elements must be convertible to that type.
                                var first = values.First();
                                // DateTime values are averaged as tick counts in double and
                                // truncated to long; tick counts 10 and 21 average to 15.5 and
                                // give a DateTime of 15 ticks. Later elements go through
                                // Convert.ToDateTime.
                                if (first is DateTime)
                                    return (object)new DateTime((long)values.Select(dt => (double)Convert.ToDateTime(dt).Ticks).Average());
                                // TimeSpan values are averaged the same way by ticks; every
                                // element is cast directly to TimeSpan.
                                if (first is TimeSpan)
                                    return (object)new TimeSpan((long)values.Select(ts => (double)((TimeSpan)ts).Ticks).Average());

                                // Any other collection is averaged as doubles converted with the
                                // invariant culture, so a value that cannot be converted makes
                                // Convert throw.
                                return values.Select(i => Convert.ToDouble(i, CultureInfo.InvariantCulture)).Average();
                            }
                            return defValue;
                        });
                    }),
                new BuiltInFunction(typeof(BaseContext), "Recurse",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("expression"),
                        new FunctionDefinition.ParameterDefinition("stopConditionExpression",false,false,null),
                        new FunctionDefinition.ParameterDefinition("maximumDepth",false,false,null)
                        },
                    function: (context, args) => context.Recurse(context.Root, args.Parameters)),
                new BuiltInFunction(typeof(BaseContext), "RecurseWithHierarchy",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("expression"),
                        new FunctionDefinition.ParameterDefinition("stopConditionExpression",false,false,null),
                        new FunctionDefinition.ParameterDefinition("maximumDepth",false,false,null)
                        },
                    function: (context, args) => context.RecurseWithHierarchy(context.Root, args.Parameters)),
                new BuiltInFunction(typeof(BaseContext), "RecursiveFind",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("expression"),
                        new FunctionDefinition.ParameterDefinition("findConditionExpression"),
                        new FunctionDefinition.ParameterDefinition("stopConditionExpression",false,false,null),
                        new FunctionDefinition.ParameterDefinition("continueAfterFinding",false,false,null),
                        new FunctionDefinition.ParameterDefinition("maximumDepth",false,false,null)
                        },
                    function: (context, args) => context.RecursiveFind(context.Root, args.Parameters)),
                new BuiltInFunction(typeof(BaseContext), "For",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("propertyName"),
                        new FunctionDefinition.ParameterDefinition("initialValue"),
                        new FunctionDefinition.ParameterDefinition("condition"),
                        new FunctionDefinition.ParameterDefinition("iterationStep"),
                        new FunctionDefinition.ParameterDefinition("expression") },
                    function: (context, args) =>
                    {
                        // The loop variable's name is evaluated once. The initial value is stored
                        // with CreateVariable before the condition is first checked, so the
                        // condition and body can read it.
                        var name = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        var value = context.EvaluateChildExpression(args.Parameters[1]);
                        context.CreateVariable(name, value);
                        // One entry is collected per iteration; if the condition is false at the
                        // start, an empty array is returned.
                        var result = new List<object>();

                        // The condition is re-evaluated before every pass and converted to bool.
                        // Nothing limits the number of passes, so the loop ends only when the
                        // condition becomes false.
                        while (Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture))
                        {
                            // The body runs before the step, and its value is collected. With name
                            // i, initial 0, condition i < 3, step i + 1 and body i * 2, the passes
                            // give 0, 2 and 4.
                            var res = context.EvaluateChildExpression(args.Parameters[4]);
                            result.Add(res);
                            // The step expression's value replaces the variable; the step must
                            // return the next value, not only change state. After the loop the
                            // variable keeps the last value stored.
                            value = context.EvaluateChildExpression(args.Parameters[3]);
                            context.CreateVariable(name, value);
                        }

                        return result.ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "ForEach",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("propertyName"),
                        new FunctionDefinition.ParameterDefinition("iteratedValue"),
                        new FunctionDefinition.ParameterDefinition("expression") },
                    function: (context, args) =>
                    {
                        // The name is evaluated once; the second argument must resolve through
                        // GetContextArray to an array, otherwise a calculation error is thrown.
                        var name = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        var values = Functions.GetContextArray(context.EvaluateChildExpression(args.Parameters[1]));
                        if (values == null)
                        {
                            throw new CalculationException("The second argument of ForEach must be an array");
                        }

                        // The result list is sized to the input length, since exactly one body
                        // value is produced per element.
                        var result = new List<object>(values.Length);

                        foreach (var value in values)
                        {
                            // Each element is bound to the same variable name before the body is
                            // evaluated, so the body sees the current element; after the loop the
                            // variable holds the last element.
                            context.CreateVariable(name, value);
                            var res = context.EvaluateChildExpression(args.Parameters[2]);
                            result.Add(res);

                        }

                        return result.ToArray();
                    }),
                 new BuiltInFunction(typeof(BaseContext), "FindRepeats",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("minimumRepeatLength",false,false),
                        new FunctionDefinition.ParameterDefinition("longestRepeatsOnly",false,false)},
                    function: (context, args) =>
                    {
                        // Returns, for each repeated run of equal elements, a pair of the run's
                        // elements and the indexes where it occurs. minimumRepeatLength defaults
                        // to 0, which accepts every length, and longestRepeatsOnly defaults to
                        // false.
                        var array = context.EvaluateChildExpression(args.Parameters[0]);
                        var minRepeatLength = 0;
                        if (args.Parameters.Length > 1)
                            minRepeatLength = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                        var longestRepeatsOnly = false;
                        if (args.Parameters.Length > 2)
                            longestRepeatsOnly = Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[2]));
                        var values = Functions.GetContextArray(array);
                        if (values == null)
                        {
                            throw new CalculationException("The first argument of FindRepeats must be an array");
                        }

                        // Maps a start index to a map from run length to a position list. Each
                        // position list starts with the start index itself, followed by every
                        // later index where the same run begins.
                        var foundRepeats = new Dictionary<int, Dictionary<int, List<int>>>();
                        // Keys of runs already recorded from an earlier start index. A later start
                        // index is not allowed to record a run with a key listed here, so a
                        // pattern found at index 0 is not reported again from its second
                        // occurrence.
                        var foundObjects = new HashSet<string>();
                        // Records one occurrence of a run of the given length starting at first
                        // and again at current. It refuses runs shorter than the minimum or runs
                        // whose key was recorded for an earlier start index, and returns whether
                        // it recorded.
                        Func<string, int, int, int, bool> add = (key, first, current, length) =>
                        {
                            if (length < minRepeatLength)
                                return false;

                            if (foundObjects.Contains(key))
                                return false;
                            Dictionary<int, List<int>> startDict;
                            if (!foundRepeats.TryGetValue(first, out startDict))
                                startDict = foundRepeats[first] = new Dictionary<int, List<int>>();
                            List<int> lengthList;
                            if (!startDict.TryGetValue(length, out lengthList))
                                startDict[length] = lengthList = new List<int> { first };
                            lengthList.Add(current);
                            return true;
                        };
                        // Collects the keys recorded for the current start index; they are moved
                        // into foundObjects only after that start index is finished, so one start
                        // index can record the same run against several later positions.
                        var keyList = new HashSet<string>();
                        for (var u = 0; u < values.Length; u++)
                        {
                            var first = values[u];
                            // Run keys are built from element hash codes joined by "-", while
                            // element matching below uses Equals.
                            var key = first.GetHashCode().ToString();
                            for (var v = u + 1; v < values.Length; v++)
                            {
                                var second = values[v];
                                // A later element equal to values[u] begins a run of length 1; the
                                // run is then extended element by element while both copies keep
                                // matching and the later copy stays inside the array.
                                if (first.Equals(second))
                                {
                                    var equalsInBetween = 1;
                                    if (add(key, u, v, equalsInBetween))
                                        keyList.Add(key);
                                    var prevKey = key;
                                    while (v + equalsInBetween < values.Length)
                                    {
                                        // The earlier copy is read at u plus the offset; because u
                                        // is less than v, it stays in range while the later copy
                                        // does.
                                        var ff = values[u + equalsInBetween];
                                        var ss = values[v + equalsInBetween];

                                        if (!ff.Equals(ss))
                                        {
                                            break;
                                        }
                                        // The key grows by one hash code per extra element, so a
                                        // run of length 3 starting with A has a key of the form
                                        // hash(A)-hash(next)-hash(third).
                                        prevKey = prevKey + "-" + ff.GetHashCode();
                                        if (add(prevKey, u, v, equalsInBetween + 1))
                                            keyList.Add(prevKey);
                                        equalsInBetween++;
                                    }
                                }
                            }
                            // Everything recorded for this start index becomes off limits to later
                            // start indexes. For [A, A, A] index 0 records A at positions 0, 1 and
                            // 2 and AA at 0 and 1, and index 1 then records nothing new.
                            foundObjects.Add(keyList);
                            keyList.Clear();
                        }

                        if (longestRepeatsOnly)
                        {
                            // Each found run becomes a two-element array: the run's elements taken
                            // from values, and its positions as objects. The pairs are sorted with
                            // the longest runs first.
                            var tempResult = foundRepeats.SelectMany(start => start.Value.Select(length => new[] { values.Skip(start.Key).Take(length.Key).ToArray(), length.Value.Cast<object>().ToArray() })).OrderByDescending(item => item[0].Length).ToArray();
                            if (tempResult.Any())
                            {
                                var longestLength = tempResult[0][0].Length;
                                // Only pairs whose run length equals the greatest one are kept,
                                // ordered by how many positions they have, most first. If no run
                                // was found, the empty array is returned as it is.
                                tempResult = tempResult.Where(item => item[0].Length == longestLength).OrderByDescending(item => item[1].Length).ToArray();


                            }
                            return tempResult;
                        }
                        // Without the filter, all pairs are returned, longest runs first and,
                        // among equal lengths, the most frequent first. For [A, B, A, B] the first
                        // pair is [[A, B], [0, 2]].
                        return foundRepeats.SelectMany(start => start.Value.Select(length => new[] { values.Skip(start.Key).Take(length.Key).ToArray(), length.Value.Cast<object>().ToArray() })).OrderByDescending(item => item[0].Length).ThenByDescending(item => item[1].Length).ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "Count",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object") },
                    function: (context, args) =>
                    {
                        // The count is taken per item at level 1: a collection gives its element
                        // count, and any other value, including null, gives 0.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ReplaceLeafValues(obj, 1, item =>
                        {
                            var value = Functions.SafeGetPrimitiveObject(item);
                            return value is ICollection coll ? coll.Count : 0;
                        });
                    }),
                new BuiltInFunction(typeof(BaseContext), "Sum",
                    parameters: new[] {
                            new FunctionDefinition.ParameterDefinition("object"),
                            new FunctionDefinition.ParameterDefinition("defaultValue",false,false)},
                    function: (context, args) =>
                    {
                        // As in Average, the default is evaluated once, up front.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                        return context.ReplaceLeafValues(obj, 1, item =>
                        {
                            var value = Functions.SafeGetPrimitiveObject(item);

                            if (value is ICollection coll && coll.Count > 0)
                            {
                                // Nulls are dropped before summing, so [null, 2, 3.5] sums to 5.5;
                                // a collection holding only nulls returns defValue.
                                var values = coll.Cast<object>().Where(i => i != null).ToArray();
                                var first = values.FirstOrDefault();
                                if (first == null)
                                    return defValue;
                                // When the first non-null element is a TimeSpan, the ticks of all
                                // elements are summed as doubles and turned back into a TimeSpan;
                                // every element must then be a TimeSpan.
                                if (first is TimeSpan)
                                    return (object)new TimeSpan((long)values.Select(ts => (double)((TimeSpan)ts).Ticks).Sum());

                                // Otherwise every non-null element is converted to double with the
                                // invariant culture and the doubles are added.
                                return values.Select(i => Convert.ToDouble(i, CultureInfo.InvariantCulture)).Sum();
                            }
                            return defValue;
                        });
                    }),
                new BuiltInFunction(typeof(BaseContext), "Max",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object"),
                        new FunctionDefinition.ParameterDefinition("defaultValueOrOtherObjects",false,true)
                        },
                    function: (context, args) =>
                    {
                        // Max has two modes, chosen by whether the first argument evaluates to a
                        // collection. With a collection, the maximum is taken per item and the
                        // second argument is a default value; otherwise the arguments are compared
                        // against one another.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        if (obj is ICollection)
                        {
                            var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                            return context.ReplaceLeafValues(obj, 1, item =>
                            {
                                var value = Functions.SafeGetPrimitiveObject(item);


                                if (value is ICollection coll && coll.Count > 0)
                                {
                                    // Elements are compared through LINQ's Max over object, which
                                    // uses the default comparer, so the elements must be mutually
                                    // comparable; for reference types LINQ skips nulls.
                                    return coll.Cast<object>().Max();
                                }
                                return defValue;
                            });
                        }

                        // In the scalar mode every further argument is evaluated and compared
                        // together with the first: Max(3, 7, 5) gives 7. The first value is
                        // appended last, which does not change the result.
                        var objectList = args.Parameters.Skip(1).Select(param => context.EvaluateChildExpression(param)).ToList();
                        objectList.Add(obj);
                        return objectList.Max();


                    }),
                new BuiltInFunction(typeof(BaseContext), "Min",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object"),
                        new FunctionDefinition.ParameterDefinition("defaultValueOrOtherObjects",false,true)
                        },
                    function: (context, args) =>
                    {
                        // Min mirrors Max: a collection first argument gives a per-item minimum
                        // with the second argument as default; otherwise all arguments are
                        // compared.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        if (obj is ICollection)
                        {
                            var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                            return context.ReplaceLeafValues(obj, 1, item =>
                            {
                                var value = Functions.SafeGetPrimitiveObject(item);

                                if (value is ICollection coll && coll.Count > 0)
                                {
                                    // Uses the default comparer through LINQ's Min; nulls are
                                    // skipped and the elements must be comparable with each other.
                                    return coll.Cast<object>().Min();
                                }
                                return defValue;
                            });
                        }
                        // Scalar mode: Min(4, 1, 9) evaluates all three arguments and returns 1.
                        var objects = args.Parameters.Skip(1).Select(param => context.EvaluateChildExpression(param)).ToList();
                        objects.Add(obj);
                        return objects.Min();

                    }),
                new BuiltInFunction(typeof(BaseContext), "In",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("arrayOrObject"),
                        new FunctionDefinition.ParameterDefinition("objectToCompareAgainst",false,true)
                        },
                    function: (context, args) =>
                    {
                        // With one argument, In tests whether the chained value, context.Root, is
                        // an element of that argument's array, using default equality.
                        if (args.Parameters.Length == 1)
                            return Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false).Contains(context.Root);
                        // With more arguments, the first is compared with each later one through
                        // its Equals method.
                        var inObject = context.EvaluateChildExpression(args.Parameters[0]);
                        bool result = false;
                        for (var i = 1; i < args.Parameters.Length; i++)
                        {
                            // Arguments are evaluated lazily, one per pass; after the first match
                            // the loop stops, so in In(2, 1, 2, 3) the last argument is never
                            // evaluated.
                            var param = context.EvaluateChildExpression(args.Parameters[i]);
                            if (inObject.Equals(param))
                            {
                                result = true;
                                break;
                            }
                        }
                        return result;
                    }),
                new BuiltInFunction(typeof(BaseContext), "Intersect",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("firstArray"),
                        new FunctionDefinition.ParameterDefinition("otherArrays",true,true)
                        },
                    function: (context, args) =>
                    {
                        // Intersect, Union and Except all go through a HashSet<object> with
                        // default equality, so duplicates vanish and the result follows the set's
                        // enumeration order rather than the input order.
                        var values = new HashSet<object>(Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false));
                        for (var i = 1; i < args.Parameters.Length; i++)
                        {
                            // Keeps only elements present in every array; with one array, the
                            // result is that array without duplicates.
                            values.IntersectWith(Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]), true, false));
                        }

                        return values.ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "Union",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("firstArray"),
                        new FunctionDefinition.ParameterDefinition("otherArrays",true,true)
                        },
                    function: (context, args) =>
                    {
                        // Duplicates inside the first array are removed too, so Union of a single
                        // array gives its distinct elements.
                        var values = new HashSet<object>(Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false));
                        for (var i = 1; i < args.Parameters.Length; i++)
                        {
                            values.UnionWith(Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]), true, false));
                        }

                        return values.ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "Except",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("firstArray"),
                        new FunctionDefinition.ParameterDefinition("otherArrays",true,true)
                        },
                    function: (context, args) =>
                    {
                        // Removes any element found in a later array: Except([1, 2, 2, 3], [2])
                        // gives [1, 3].
                        var values = new HashSet<object>(Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false));
                        for (var i = 1; i < args.Parameters.Length; i++)
                        {
                            values.ExceptWith(Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]), true, false));
                        }

                        return values.ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "Concat",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("firstArray"),
                        new FunctionDefinition.ParameterDefinition("otherArrays",true,true)
                        },
                    function: (context, args) =>
                    {
                        // Unlike the set functions, Concat keeps duplicates and order; the
                        // sequences are chained lazily and materialized once at the end.
                        IEnumerable<object> values = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false);
                        for (var i = 1; i < args.Parameters.Length; i++)
                        {
                            var other = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]), true, false);
                            values = values.Concat(other);
                        }

                        return values.ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "ConcatTop",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object")
                        },
                    function: (context, args) =>
                    {
                        // Walks only the argument's top-level items. Each item is passed to
                        // GetContextArray, whose elements are spliced into the result; an item for
                        // which it returns null contributes nothing, so scalar items drop out.
                        return Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), false, false)
                            .SelectMany(item =>
                            {
                                var arr = Functions.GetContextArray(item);
                                if (arr == null) return Enumerable.Empty<object>();
                                return arr;
                            })
                            .ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "CountTop",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object") },
                    function: (context, args) =>
                    {
                        // Unlike Count, this does not descend into nested levels: the unwrapped
                        // argument itself is counted if it is a collection, otherwise the result
                        // is 0.
                        var obj = Functions.SafeGetPrimitiveObject(context.EvaluateChildExpression(args.Parameters[0]));
                        return obj is ICollection coll ? coll.Count : 0;
                    }),
                new BuiltInFunction(typeof(BaseContext), "Where",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("condition"),
                        new FunctionDefinition.ParameterDefinition("falseExpression",false,false)
                        },
                    function: (context, args) =>
                    {
                        // The condition is evaluated against the current context; a true result
                        // returns the chained value, context.Root, unchanged.
                        var condition = context.EvaluateChildExpression(args.Parameters[0]);

                        // The optional second argument is evaluated before the condition is
                        // tested, so it runs even when the condition is true. Without it, a false
                        // condition yields EmptyResult.Instance.
                        var falseCaseExpr = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : EmptyResult.Instance;
                        return !Convert.ToBoolean(condition, CultureInfo.InvariantCulture) ? falseCaseExpr : context.Root;
                    }),
                  new BuiltInFunction(typeof(BaseContext), "Median",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object"),
                        new FunctionDefinition.ParameterDefinition("defaultValue",false,false)
                        },
                    function: (context, args) =>
                    {
                        // The default is evaluated once, up front, as in Average and Sum.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                        return context.ReplaceLeafValues(obj, 1, item =>
                        {
                            var value = Functions.SafeGetPrimitiveObject(item);

                            if (value is ICollection coll && coll.Count > 0)
                            {
                                // Elements are sorted with the default comparer and the lower
                                // middle element, at index (count - 1) / 2, is chosen.
                                var values = coll.Cast<object>().OrderBy(val => val).ToArray();
                                var count = values.Length;
                                var mediaan = values[(count - 1) / 2];
                                // For an odd count the middle element is the median: DateTime and
                                // TimeSpan values come back as they are, anything else as a
                                // double.
                                if (count % 2 == 1)
                                {
                                    if (mediaan is DateTime || mediaan is TimeSpan)
                                        return mediaan;
                                    return Convert.ToDouble(mediaan);
                                }
                                // For an even count the median is the mean of the two middle
                                // elements. For [4, 1, 3, 2] the sorted middle pair is 2 and 3, so
                                // the result is 2.5; dates and durations are averaged by ticks
                                // with integer division.
                                if (mediaan is DateTime)
                                {
                                    return new DateTime((((DateTime)mediaan).Ticks + Convert.ToDateTime(values[count / 2]).Ticks) / 2);
                                }
                                if (mediaan is TimeSpan)
                                {
                                    return new TimeSpan((((TimeSpan)mediaan).Ticks + ((TimeSpan)values[count / 2]).Ticks) / 2);
                                }

                                return (Convert.ToDouble(mediaan) + Convert.ToDouble(values[count / 2])) / 2d;
                            }
                            return defValue;
                        });
                    }),
                new BuiltInFunction(typeof(BaseContext), "IsArray",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object") },
                    function: (context, args) =>
                    {
                        // True only when the unwrapped value is a collection; scalars and null
                        // give false.
                        var obj = Functions.SafeGetPrimitiveObject(context.EvaluateChildExpression(args.Parameters[0]));
                        return obj is ICollection;
                    }),
                 new BuiltInFunction(typeof(BaseContext), "IsNull",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object") },
                    function: (context, args) =>
                    {
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        // Null testing goes through IsNullValue on the unwrapped value, the same
                        // helper IsNullTop uses.
                        Func<object, object> isNull = item => Domain.EvaluationVisitor.IsNullValue(Functions.SafeGetPrimitiveObject(item));

                        // For a value that GetContextArray treats as an array, the test is applied
                        // to each item at level 0 and the arrays of results are returned; any
                        // other value gives a single boolean.
                        if (Functions.GetContextArray(obj) != null)
                            return context.ReplaceLeafValues(obj, 0, isNull);
                        return isNull(obj);
                    }),
                 new BuiltInFunction(typeof(BaseContext), "IsNullTop",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object") },
                    function: (context, args) =>
                    {
                        var obj = (context.EvaluateChildExpression(args.Parameters[0]));
                        // Unlike IsNull, this never descends: an array is tested as a whole, as
                        // one value.
                        return Domain.EvaluationVisitor.IsNullValue(Functions.SafeGetPrimitiveObject(obj));
                    }),
                  new BuiltInFunction(typeof(BaseContext), "RemoveNulls",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object") },
                    function: (context, args) =>
                    {
                        // Null removal is handed entirely to the evaluator's
                        // null-coalescing-with-removal operator.
                        return Domain.EvaluationVisitor.ArrayBinaryOperators.NullCoalescingWithRemoval(context.EvaluateChildExpression(args.Parameters[0]));
                    }),
                 new BuiltInFunction(typeof(BaseContext), "GetValueOfContext",
                    parameters:new[] {
                        new FunctionDefinition.ParameterDefinition("contextObject"),
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {
                        // Finds the entry in the second argument whose context object equals the
                        // first argument and returns that entry's array. The second argument may
                        // be a HierarchicalArray, whose inner array is searched, or a plain object
                        // array; any other value is a calculation error.
                        var contextObject = context.EvaluateChildExpression(args.Parameters[0]);
                        var array = context.EvaluateChildExpression(args.Parameters[1]);
                        if (array is HierarchicalArray hArray)
                            array = hArray.Array;
                        else if (!(array is object[]))
                            throw new CalculationException("GetValueOfContext() must have array as second parameter");


                        var result = ((object[])array).Where(item =>
                          {
                              // The _nullValue sentinel is compared by reference, so a null
                              // context only matches when contextObject is that same sentinel
                              // instance.
                              var evaluatedItem = Functions.GetContextOfObject(item);
                              if (evaluatedItem == _nullValue)
                                  return evaluatedItem == contextObject;
                              // Other contexts match when they are not EmptyResult.Instance and
                              // the invariant comparer reports them equal to contextObject.
                              return evaluatedItem != EmptyResult.Instance && Comparer.DefaultInvariant.Compare(evaluatedItem, contextObject) == 0;
                          }).ToArray();
                        if (!result.Any())
                        {
                            // When nothing matches, EmptyResult.Instance is returned rather than
                            // null.
                            return EmptyResult.Instance;
                        }
                        // Only the first match is used, and it is cast to HierarchicalArray, so
                        // matching items must be of that type for the cast to succeed.
                        return ((HierarchicalArray)result.First()).Array;
                    }),
                new BuiltInFunction(typeof(BaseContext), "GroupByValue",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {
                        // Inverts arrays of values into groups: every value becomes a key, and the
                        // group lists the context objects in which it appeared. The argument must
                        // resolve through GetContextArray or a calculation error is thrown.
                        var array = Functions.GetContextArray(context.EvaluateChildExpression(args.Parameters[0]));
                        if (array == null)
                        {
                            throw new CalculationException("GroupByValue() must have array as parameter");
                        }

                        var result = new Dictionary<object, List<object>>();
                        foreach (var item in array)
                        {
                            var hc = item as HierarchicalArray;
                            // For a HierarchicalArray the grouped context is its Root and the
                            // values come from its inner array; a plain object array is its own
                            // context.
                            var context1 = hc == null ? item : hc.Root;
                            var itemArray = hc != null ? hc.Array : item as object[];
                            if (itemArray != null)
                            {
                                foreach (var innerItem in itemArray)
                                {
                                    // Null values are stored under the _nullValue sentinel because
                                    // a Dictionary cannot hold a null key.
                                    var key = innerItem ?? _nullValue;
                                    if (!result.TryGetValue(key, out var lst))
                                    {
                                        lst = new List<object>();
                                        result[key] = lst;
                                    }

                                    // A context is added once per occurrence. For items with roots
                                    // r1 holding [a, b] and r2 holding [b], the groups are a: [r1]
                                    // and b: [r1, r2].
                                    lst.Add(context1);
                                }
                            }
                            else
                            {
                                // An item that holds no array is itself the key, and it is also
                                // its own group member.
                                var key = item ?? _nullValue;
                                if (!result.TryGetValue(key, out var lst))
                                {
                                    lst = new List<object>();
                                    result[key] = lst;
                                }

                                lst.Add(context1);
                            }

                        }
                        // The key-to-list dictionary is turned into the hierarchical form the rest
                        // of the language works with.
                        return Functions.ConvertToHierarchicalObject(result);

                    }),
                new BuiltInFunction(typeof(BaseContext), "GroupBy",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("groupByExpressions",true,true)
                        },
                    function: (context, args) => context.GroupBy(args)),
                new BuiltInFunction(typeof(BaseContext), "GetContext",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("hierarchicalArray")
                        },
                    function: (context, args) =>
                    {
                        // Returns null, not an error, when the argument is not a
                        // HierarchicalArray.
                        return (context.EvaluateChildExpression(args.Parameters[0]) as HierarchicalArray)?.Root;
                    }),
                new BuiltInFunction(typeof(BaseContext), "GetAt",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("index"),
                        new FunctionDefinition.ParameterDefinition("object")
                        },
                    function: (context, args) =>
                    {
                        // The index is zero-based. The second argument must be a
                        // HierarchicalArray, whose inner array is used, or a plain object array.
                        var i = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        var value = context.EvaluateChildExpression(args.Parameters[1]);
                        if (value is HierarchicalArray hArray)
                            value = hArray.Array;
                        else if (!(value is object[]))
                            throw new CalculationException("GetAt() must have array as second parameter");
                        var array = (object[])value;
                        // An index outside 0 through Length - 1 raises the language's own
                        // out-of-bounds exception instead of the runtime's.
                        if (i < 0 || i > (array).Length - 1)
                            throw new CalculationIndexOutOfBoundsException();
                        return array[i];
                    }),
                 new BuiltInFunction(typeof(BaseContext), "GetAtReverse",
                    parameters:new[] {
                        new FunctionDefinition.ParameterDefinition("indexFromEnd"),
                        new FunctionDefinition.ParameterDefinition("object")
                        },
                    function: (context, args) =>
                    {
                        // Same argument rules as GetAt, but the index counts from the end.
                        var i = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        var value = context.EvaluateChildExpression(args.Parameters[1]);
                        if (value is HierarchicalArray hArray)
                            value = hArray.Array;
                        else if (!(value is object[]))
                            throw new CalculationException("GetAtReverse() must have array as second parameter");
                        var array = (object[])value;
                        // Index 0 means the last element: for length 5 and index 1, the position
                        // is 5 - 1 - 1 = 3. A negative index becomes too large and an index of at
                        // least the length becomes negative, and both are rejected below.
                        i = array.Length - 1 - i;
                        if (i < 0 || i > (array).Length - 1)
                            throw new CalculationIndexOutOfBoundsException();
                        return array[i];
                    }),
                new BuiltInFunction(typeof(BaseContext), "SliceMiddle",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("startIndex"),
                        new FunctionDefinition.ParameterDefinition("endIndex"),
                        new FunctionDefinition.ParameterDefinition("levelsUp"),
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {
                        // Slices every array at the given depth: the third argument is handed to
                        // ModifyArray as the level.
                        var start = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                        var end = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                        var levelsUp = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2]));
                        var obj = context.EvaluateChildExpression(args.Parameters[3]);
                        return context.ModifyArray(obj, levelsUp, item =>
                        {
                            //Negative indexes are taken from the end
                            int s = start < 0 ? item.Count + start : start;
                            // The start is inclusive and the end exclusive, and both count back
                            // from the end when negative. For 10 elements with start 2 and end -3,
                            // s is 2, e is 7 and elements 2 to 6 are kept.
                            int e = end < 0 ? item.Count + end : end;
                            // If e is not above s, Take receives zero or a negative count and
                            // gives an empty array; a negative s makes Skip skip nothing.
                            return item.Skip(s).Take(e - s).ToArray();
                        }, true);
                    }),
                new BuiltInFunction(typeof(BaseContext), "RemoveLeaves",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("hierarchicalObject")
                        },
                    function: (context, args) =>
                    {
                        // Every item at level 1 is replaced with RemoveLeafResult.Instance, the
                        // same sentinel exposed as the _remove property below.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ReplaceLeafValues(obj, 1, item =>
                        {
                            return RemoveLeafResult.Instance;
                        });
                    }),
                new BuiltInFunction(typeof(BaseContext), "Flatten",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("includeContextObjects",false,false,null)
                        },
                    function: (context,args) => {
                        // Context objects are left out unless the optional second argument
                        // evaluates to true.
                        var array = context.EvaluateChildExpression(args.Parameters[0]);
                        var includeContext = args.Parameters.Length > 1 && Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                        var result = new List<object>();
                        // FlattenRec appends into the shared list, which is turned into an array
                        // once the recursion is done.
                        context.FlattenRec(array, result, includeContext);
                        
                        return result.ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "Repeat",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("length"),
                        new FunctionDefinition.ParameterDefinition("value")
                        },
                    function: (context, args) =>
                    {
                        // The value is evaluated once, so every slot refers to the same result. A
                        // negative length makes Enumerable.Repeat throw
                        // ArgumentOutOfRangeException.
                        var length = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                        return Enumerable.Repeat(context.EvaluateChildExpression(args.Parameters[1]), length).ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "Coalesce",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object"),
                        new FunctionDefinition.ParameterDefinition("resultIfNull")
                        },
                    function: (context, args) =>
                    {
                        // The replacement is evaluated lazily, only when the first null leaf is
                        // met, and then reused for later nulls.
                        object nullValue = null;
                        var result = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ReplaceLeafValues(result, 0, item =>
                        {
                            var value = Functions.SafeGetPrimitiveObject(item);
                            if (!Domain.EvaluationVisitor.IsNullValue(value))
                                return value;

                            // The cache relies on a non-null replacement: if the replacement
                            // itself evaluates to null, the ?? test fails again and it is
                            // re-evaluated at the next null leaf.
                            return nullValue ?? (nullValue = context.EvaluateChildExpression(args.Parameters[1]));
                        }, true, false);
                    }),
                new BuiltInFunction(typeof(BaseContext), "IndexOfSubArray",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("subArray"),
                        new FunctionDefinition.ParameterDefinition("array",false,false)
                        },
                    function: (context, args) =>
                    {
                        // With only the sub-array argument, the search runs over the chained
                        // value, so a null context is reported as a calculation error.
                        if (args.Parameters.Length == 1 && context.Root == null)
                            throw new CalculationException("IndexOfSubArray() needs to be chained with another expression");
                        // The searched value must be an object array after unwrapping, whether it
                        // came from the context or from the second argument.
                        var array = Functions.SafeGetPrimitiveObject(args.Parameters.Length == 1 ? context.Root : context.EvaluateChildExpression(args.Parameters[1]));
                        if (!(array is object[] arr))
                            throw new CalculationException("IndexOfSubArray() requires an array parameter or context");

                        var subarray = context.EvaluateChildExpression(args.Parameters[0]);

                        // The sub-array is normalized by ConvertToArray before GetStartingIndexes
                        // looks for its starting positions; the indexes are boxed into an object
                        // array.
                        var indexes = GetStartingIndexes(arr, Functions.ConvertToArray(subarray, true, false)).Cast<object>().ToArray();
                        // No occurrence gives EmptyResult.Instance instead of an empty array.
                        if (!indexes.Any())
                            return EmptyResult.Instance;
                        return indexes;
                    }),
                new BuiltInFunction(typeof(BaseContext), "Array",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object",false,true)
                        },
                    function: (context, args) =>
                    {
                        // Builds an array from the argument values, evaluated in order; with no
                        // arguments the result is empty.
                        return args.Parameters.Select(item => context.EvaluateChildExpression(item)).ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "IndexOf",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("item"),
                        new FunctionDefinition.ParameterDefinition("startFrom",false,false)
                        },
                    function: (context, args) =>
                    {
                        // Uses Array.IndexOf with default equality and returns -1 when the item is
                        // missing; the search starts at index 0 unless a third argument is given.
                        var array = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false);
                        var item = context.EvaluateChildExpression(args.Parameters[1]);
                        var startFrom = args.Parameters.Length == 2 ? 0 : Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2]));
                        return Array.IndexOf(array, item, startFrom);
                    }),
                new BuiltInFunction(typeof(BaseContext), "LastIndexOf",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("item"),
                        new FunctionDefinition.ParameterDefinition("startFrom",false,false)
                        },
                    function: (context, args) =>
                    {
                        var array = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false);
                        var item = context.EvaluateChildExpression(args.Parameters[1]);
                        // By default the backward search starts at the last index. For an empty
                        // array that start is -1, which Array.LastIndexOf accepts and answers with
                        // -1.
                        var startFrom = args.Parameters.Length == 2 ? array.Length - 1 : Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2]));
                        return Array.LastIndexOf(array, item, startFrom);
                    }),
                new BuiltInFunction(typeof(BaseContext), "First",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {
                        var array = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false);
                        // An empty array yields EmptyResult.Instance instead of the exception
                        // LINQ's First would raise.
                        return array.Length == 0 ? (object)EmptyResult.Instance : array.First();
                    }),
                 new BuiltInFunction(typeof(BaseContext), "Last",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {
                        var array = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false);
                        // Same rule as First: EmptyResult.Instance for an empty array.
                        return array.Length == 0 ? (object)EmptyResult.Instance : array.Last();
                    }),
                new BuiltInFunction(typeof(BaseContext), "ParseDateTime",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("inputString"),
                        new FunctionDefinition.ParameterDefinition("format")
                        },
                    function: (context, args) =>
                    {
                        var inputString = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                        var format = context.EvaluateChildExpression(args.Parameters[1]).ToString();
                        // The format must match the input exactly, read with the invariant
                        // culture; a mismatch makes ParseExact throw FormatException.
                        return DateTime.ParseExact(inputString, format, CultureInfo.InvariantCulture);
                    }),
                new BuiltInFunction(typeof(BaseContext), "DateTime",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("year"),
                        new FunctionDefinition.ParameterDefinition("month",false,false),
                        new FunctionDefinition.ParameterDefinition("day",false,false),
                        new FunctionDefinition.ParameterDefinition("hour",false,false),
                        new FunctionDefinition.ParameterDefinition("minute",false,false),
                        new FunctionDefinition.ParameterDefinition("second",false,false),
                        new FunctionDefinition.ParameterDefinition("millisecond",false,false),
                        },
                    function: (context, args) =>
                    {
                        // Only the year is required. A missing month or day defaults to 1 and a
                        // missing time part to 0, so a year with only month 5 gives the first of
                        // that month at midnight, with an unspecified DateTimeKind.
                        var year = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                        int? month = args.Parameters.Length > 1 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1])) : (int?)null;
                        int? day = args.Parameters.Length > 2 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2])) : (int?)null;
                        int? hour = args.Parameters.Length > 3 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[3])) : (int?)null;
                        int? minute = args.Parameters.Length > 4 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[4])) : (int?)null;
                        int? second = args.Parameters.Length > 5 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[5])) : (int?)null;
                        int? millisecond = args.Parameters.Length > 6 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[6])) : (int?)null;
                        // Out-of-range parts, such as month 13, make the DateTime constructor
                        // throw ArgumentOutOfRangeException.
                        return new DateTime(year, month ?? 1, day ?? 1, hour ?? 0, minute ?? 0, second ?? 0, millisecond ?? 0);
                    }),
                new BuiltInFunction(typeof(BaseContext), "DateTimeFromTicks",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("ticks")
                        },
                    function: (context, args) =>
                    {
                        // The ticks are read as UTC and then converted to the machine's local
                        // time, so the same tick count can give different results on servers in
                        // different time zones.
                        return new DateTime(Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0])), DateTimeKind.Utc).ToLocalTime();
                    }),
                 new BuiltInFunction(typeof(BaseContext), "TimeSpan",
                    parameters:new[] {
                        new FunctionDefinition.ParameterDefinition("days",false,false),
                        new FunctionDefinition.ParameterDefinition("hours",false,false),
                        new FunctionDefinition.ParameterDefinition("minutes",false,false),
                        new FunctionDefinition.ParameterDefinition("seconds",false,false),
                        new FunctionDefinition.ParameterDefinition("milliseconds",false,false),
                        },
                    function: (context, args) =>
                    {
                        // Days are read unconditionally; hours, minutes, seconds and milliseconds
                        // default to 0, so TimeSpan(1, 2) is one day and two hours.
                        var days = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                        int? hours = args.Parameters.Length > 1 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1])) : (int?)null;
                        int? minutes = args.Parameters.Length > 2 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2])) : (int?)null;
                        int? seconds = args.Parameters.Length > 3 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[3])) : (int?)null;
                        int? milliseconds = args.Parameters.Length > 4 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[4])) : (int?)null;
                        return new TimeSpan(days, hours ?? 0, minutes ?? 0, seconds ?? 0, milliseconds ?? 0);
                    }),
                new BuiltInFunction(typeof(BaseContext), "TimeSpanFromTicks",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("ticks")
                        },
                    function: (context, args) =>
                    {
                        // The argument is a raw tick count, with no time zone handling.
                        return TimeSpan.FromTicks(Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0])));
                    }),
                new BuiltInFunction(typeof(BaseContext), "TimeRange",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("start"),
                        new FunctionDefinition.ParameterDefinition("end"),
                        new FunctionDefinition.ParameterDefinition("interval")
                        },
                    function: (context, args) =>
                    {
                        DateTime start = Convert.ToDateTime(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        DateTime end = Convert.ToDateTime(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                        object interval = context.EvaluateChildExpression(args.Parameters[2]);
                        // The interval may be a TimeSpan or a number of whole seconds; 5 means
                        // five seconds.
                        TimeSpan ts = interval as TimeSpan? ?? new TimeSpan(0, 0, 0, Convert.ToInt32(interval));
                        // A zero or negative interval would keep the loop below from advancing
                        // towards the end, so it is rejected first.
                        if (ts <= TimeSpan.Zero)
                            throw new CalculationException("TimeRange() requires a positive interval");
                        var times = new List<object>();
                        DateTime time = start;
                        // Both ends are inclusive: from start to ten seconds later with interval
                        // 5, the result is start, start + 5 s and start + 10 s.
                        while (time <= end)
                        {
                            times.Add(time);
                            time += ts;
                        }

                        return times.ToArray();
                    }),
                new BuiltInFunction(typeof(BaseContext), "NumberRange",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("start"),
                        new FunctionDefinition.ParameterDefinition("end"),
                        new FunctionDefinition.ParameterDefinition("interval",false,false,null)
                        },
                    function: (context, args) =>
                    {
                        double start = Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        double end = Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                        // The step defaults to 1, and both ends are inclusive: start 0, end 1 and
                        // interval 0.25 give 0, 0.25, 0.5, 0.75 and 1.
                        double interval = args.Parameters.Length > 2 ? Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture) : 1d;
                        var numbers = new List<object>();
                        double num = start;
                        while (num <= end)
                        {
                            numbers.Add(num);
                            // Values are accumulated by repeated addition, so with a step such as
                            // 0.1 rounding can push the final value just above end and leave it
                            // out.
                            num += interval;
                        }

                        return numbers.ToArray();
                    }),
                 new BuiltInFunction(typeof(BaseContext), "StringJoin",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("separator"),
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {
                        // The separator is evaluated once and shared by every joined leaf.
                        var separator = context.EvaluateChildExpression(args.Parameters[0]);
                        var obj = context.EvaluateChildExpression(args.Parameters[1]);

                        return context.ReplaceLeafValues(obj, 1, leaf =>
                        {
                            // Each leaf is turned into an array and its items are written with the
                            // invariant culture, so [1, 2.5] joined with ", " gives "1, 2.5".
                            var array = Functions.ConvertToArray(leaf, false, false);
                            return string.Join(separator.ToString(), array.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)).ToArray());
                        });
                    }),
                new BuiltInFunction(typeof(BaseContext), "Variable", new[] {
                        new FunctionDefinition.ParameterDefinition("name") },
                    (context, args) =>
                    {
                        var varName = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                        // The name is lower-cased before lookup; an unknown variable gives
                        // EmptyResult.Instance rather than an error.
                        return context.GetVariable(varName.ToLower(), out object o) ? o : EmptyResult.Instance;
                    }),
                new BuiltInFunction(typeof(BaseContext), "Distinct", new[] {
                        new FunctionDefinition.ParameterDefinition("array") },
                    (context, args) =>
                    {
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ModifyArray(obj, 1, item =>
                        {
                            // Duplicates are removed with default equality.
                            return item.Distinct().ToArray();
                        }, true);

                    }),
                new BuiltInFunction(typeof(BaseContext), "OrderBy",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("orderExpression")
                        },
                    function: (context, args) =>
                    {

                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ModifyArray(obj, 1, item =>
                        {
                            // The order expression is evaluated with each element as its context,
                            // and makeImmutable is false; LINQ's OrderBy is stable, so equal keys
                            // keep their input order.
                            return item.OrderBy(item2 => context.EvaluateChildExpression(args.Parameters[1], item2, makeImmutable: false)).ToArray();
                        }, false);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "OrderByDescending",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("orderExpression")
                        },
                    function: (context, args) =>
                    {
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ModifyArray(obj, 1, item =>
                        {
                            // Descending variant of OrderBy with the same per-element key
                            // evaluation.
                            return item.OrderByDescending(item2 => context.EvaluateChildExpression(args.Parameters[1], item2, makeImmutable: false)).ToArray();
                        }, false);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "OrderByValue",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {

                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ModifyArray(obj, 1, item =>
                        {
                            // Sorts the elements themselves with the default comparer, so they
                            // must be comparable with each other.
                            return item.OrderBy(item2 => item2).ToArray();
                        }, false);
                    }),
                 new BuiltInFunction(typeof(BaseContext), "OrderByValueDescending",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {

                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        return context.ModifyArray(obj, 1, item =>
                        {
                            // Descending counterpart of OrderByValue.
                            return item.OrderByDescending(item2 => item2).ToArray();
                        }, false);
                    }),
                   new BuiltInFunction(typeof(BaseContext), "Include",
                    parameters:new[] {
                        new FunctionDefinition.ParameterDefinition("fileName")
                        },
                    function: (context, args) =>
                    {
                        // File access is allowed when the root context permits it, or, failing
                        // that, only from the top context while context modifications are enabled.
                        if (!context._rootContext.IsAllowedToAccessFileSystem)
                            if (context!=_topContext || !context._allowContextModifications)
                                throw new FilesystemAccessException();

                        var fileName = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                        // The whole file is read as text; a relative path is resolved against the
                        // process's current directory.
                        var expression = File.ReadAllText(fileName);


                        // The file's text is evaluated as an expression in the calling context,
                        // and its value becomes Include's result.
                        return context.EvaluateExpression(expression);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "WriteFile",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("fileName"),
                        new FunctionDefinition.ParameterDefinition("content"),
                        new FunctionDefinition.ParameterDefinition("append",false,false)
                        },
                    function: (context, args) =>
                    {
                        // Writing requires the root context's file-system permission; unlike
                        // Include, the top context gets no exception.
                        if (!context._rootContext.IsAllowedToAccessFileSystem)
                            throw new FilesystemAccessException();

                        var fileName = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                        var content = context.EvaluateChildExpression(args.Parameters[1]).ToString();
                        // Appending is off unless the third argument evaluates to true; otherwise
                        // the file is replaced.
                        var append = args.Parameters.Length > 2 && Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture);
                        if (append)
                            File.AppendAllText(fileName, content);
                        else
                            File.WriteAllText(fileName, content);
                        // Returns the number of characters written, not bytes.
                        return content.Length;
                    }),
                   new BuiltInFunction(typeof(BaseContext), "ToString", new[] {
                        new FunctionDefinition.ParameterDefinition("object") ,
                        new FunctionDefinition.ParameterDefinition("format", false),
                        },
                    (context, args) =>
                    {
                        // With no format, ToPrettyString is used whatever the value is.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        if (args.Parameters.Length == 1)
                            return obj.ToPrettyString();

                        var format = context.EvaluateChildExpression(args.Parameters[1]).ToString();
                        // A formatted value is first parsed from its own string form. The tests
                        // run in order, number, then date, then duration, so anything that parses
                        // as a number is formatted as one: 3.14159 with "0.00" gives "3.14".
                        if (double.TryParse(obj.ToString(), out var dbl))
                        {
                            return dbl.ToString(format, CultureInfo.InvariantCulture);
                        }
                        // These parses use the current culture, while the formatting uses the
                        // invariant culture.
                        if (DateTime.TryParse(obj.ToString(), out var dateTime))
                        {
                            return dateTime.ToString(format, CultureInfo.InvariantCulture);
                        }
                        if (TimeSpan.TryParse(obj.ToString(), out var timeSpan))
                        {
                            return timeSpan.ToString(format, CultureInfo.InvariantCulture);
                        }
                        // A value that parses as none of the three kinds ignores the format and
                        // uses the pretty string.
                        return obj.ToPrettyString();


                    }),
                 new BuiltInFunction(typeof(BaseContext), "ToInteger", new[] {
                        new FunctionDefinition.ParameterDefinition("object")  },
                    (context, args) =>
                    {
                        // Convert.ToInt64 rounds doubles to the nearest even number when they sit
                        // halfway, so 2.5 gives 2 and 3.5 gives 4.
                        return Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "ToFloat", new[] {
                        new FunctionDefinition.ParameterDefinition("object")  },
                    (context, args) =>
                    {
                        // Strings are parsed with the invariant culture, so the decimal separator
                        // is a point.
                        return Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "LoadTextFile", new[] {
                        new FunctionDefinition.ParameterDefinition("fileName")},
                    (context, args) =>
                    {
                        // The file name is evaluated before the permission check, so its
                        // expression runs even when reading is refused.
                        var fileName = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                        if (!context._rootContext.IsAllowedToAccessFileSystem)
                            throw new FilesystemAccessException();
                        return File.ReadAllText(fileName);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "ReplaceLeafValues",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object"),
                        new FunctionDefinition.ParameterDefinition("variableName"),
                        new FunctionDefinition.ParameterDefinition("expression"),
                        new FunctionDefinition.ParameterDefinition("level")
                        },
                    function: (context, args) =>
                    {
                        // Applies a user expression to each leaf, with the leaf bound to a named
                        // variable. The level defaults to 1 when the fourth argument is absent.
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        var levelValue = args.Parameters.Length > 3 ? context.EvaluateChildExpression(args.Parameters[3]) : 1;
                        var level = Convert.ToInt32(levelValue);
                        var variableNameValue = context.EvaluateChildExpression(args.Parameters[1]);
                        // One child context is created up front and reused for every leaf.
                        var childContext = context.CreateChildContext();
                        return context.ReplaceLeafValues(obj, level, leaf =>
                        {
                            // Each leaf rebinds the variable in the child context, and the
                            // expression is then evaluated there, so the expression sees the
                            // current leaf.
                            childContext.CreateVariable(variableNameValue.ToString(), leaf);
                            return childContext.EvaluateChildExpression(args.Parameters[2]);
                        }, true, false);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "LoadPlugin",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("fileName")
                        },
                    function: (context, args) =>
                    {
                        // Plugins can only be loaded from the top context, and only while
                        // modifications are enabled for it.
                        if (context != _topContext)
                            throw new CalculationException("LoadPlugin() function can be called only from the top context");
                        if (!context._allowContextModifications)
                            throw new CalculationException("Context modifications are disabled for the top context");
                        var fileName = context.EvaluateChildExpression(args.Parameters[0]).ToString();

                        // The type to load is named after the file: MyPlugin.dll gives
                        // MyPlugin.PluginRoot.
                        var pluginName = Path.GetFileNameWithoutExtension(fileName) + ".PluginRoot";
                        ProgressHelper.AddMessage("Starting to load expression language plugin from file: " + fileName, ErrorCode.Internal_error_while_evaluating_expression_language_expressions);
                        // The loaded IPluginRoot is bootstrapped with the calling context; one log
                        // message is written before the load and one after it succeeds.
                        Selvano.Utils.Functions.LoadDllObject<IPluginRoot>(fileName, pluginName, false).Bootstrap(context);
                        ProgressHelper.AddMessage("Load expression language plugin from file: " + fileName, ErrorCode.Internal_error_while_evaluating_expression_language_expressions);
                        // Returns EmptyResult.Instance because loading is done only for its side
                        // effects.
                        return EmptyResult.Instance;
                    }),
                  new BuiltInFunction(typeof(BaseContext), "ToDictionary",
                    parameters:new[] {
                        new FunctionDefinition.ParameterDefinition("object",false, false),
                        new FunctionDefinition.ParameterDefinition("convertArrayOfLength1ToScalar",false, false)
                        },
                    function: (context, args) =>
                    {
                        // Arrays of length one become scalars unless a second argument evaluates
                        // to false.
                        var convertArray = args.Parameters.Length <= 1 || Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                        // With no arguments, an empty ConcurrentDictionary is returned.
                        if (args.Parameters.Length == 0)
                            return new ConcurrentDictionary<object, object>();

                        return Functions.ConvertToObjectDictionary(context.EvaluateChildExpression(args.Parameters[0]), convertArray, false, true);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "Shuffle",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array")
                        },
                    function: (context, args) =>
                    {
                        var array = context.EvaluateChildExpression(args.Parameters[0]);
                        // An optional seed, read from a second argument, makes the order
                        // repeatable; without one, a null Random is passed on.
                        Random rnd = null;
                        if (args.Parameters.Length > 1)
                        {
                            var seed = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                            rnd = new Random(seed);
                        }
                        return context.ModifyArray(array, 1, item =>
                        {
                            // Every array at level 1 must resolve through GetContextArray,
                            // otherwise a calculation error is thrown.
                            var shuffled = Functions.GetContextArray(item);
                            if (shuffled == null)
                            {
                                throw new CalculationException("The first argument of Shuffle must be an array");
                            }

                            // The whole length is shuffled, and the same array reference returned
                            // by GetContextArray is handed back.
                            Selvano.Utils.Functions.PartialShuffle(shuffled, shuffled.Length, rnd);
                            return shuffled;
                        }, true);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "KMeans", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix"),
                        new FunctionDefinition.ParameterDefinition("k"),
                        new FunctionDefinition.ParameterDefinition("distanceFunction",false, false),
                        new FunctionDefinition.ParameterDefinition("parameters",false, false)
                        },
                    (context, args) =>
                    {
                        // Clustering is delegated to GenericKMeans, which returns its result
                        // through the out parameter.
                        context.GenericKMeans(args, out var result);
                        return result;
                    }),
                  new BuiltInFunction(typeof(BaseContext), "BalancedKMeans", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix"),
                        new FunctionDefinition.ParameterDefinition("k"),
                        new FunctionDefinition.ParameterDefinition("distanceFunction",false, false),
                        new FunctionDefinition.ParameterDefinition("parameters",false, false)
                        },
                    (context, args) =>
                    {
                        // Same as KMeans with the extra true argument to GenericKMeans.
                        context.GenericKMeans(args, out var result, true);
                        return result;
                    }),
                  new BuiltInFunction(typeof(BaseContext), "KModes", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix"),
                        new FunctionDefinition.ParameterDefinition("k"),
                        new FunctionDefinition.ParameterDefinition("distanceFunction",false, false),
                        new FunctionDefinition.ParameterDefinition("parameters",false, false)
                        },
                    (context, args) =>
                    {
                        // The arguments are evaluated with the invariant culture and false passed
                        // to EvaluateChildExpression.
                        var matrix = context.EvaluateChildExpression(args.Parameters[0], CultureInfo.InvariantCulture, false);
                        var k = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1], CultureInfo.InvariantCulture, false));
                        // The optional distance argument is turned into a distance object by
                        // GetDistanceFunction, with null passed when it is absent.
                        var distFunction = Functions.GetDistanceFunction(args.Parameters.Length > 2 ? context.EvaluateChildExpression(args.Parameters[2], CultureInfo.InvariantCulture, false) : null);
                        // The distance is cast with as to an integer-array distance, so an
                        // incompatible type arrives as null.
                        return context.ClusterKModes(matrix, k, distFunction as Accord.Math.Distances.IDistance<int[]>);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "Codify", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix")
                        },
                    (context, args) =>
                    {
                        // Every cell is converted to a string, and the column count comes from the
                        // first row.
                        var matrix = Functions.GetAsMatrix(context.EvaluateChildExpression(args.Parameters[0], CultureInfo.InvariantCulture, false),x => Convert.ToString(x));
                        var dt = new DataTable();
                        var cols = matrix[0].Length;
                        // The DataTable gets one unnamed column per value in the first row, then
                        // one table row per matrix row.
                        for (var i = 0; i < cols; i++) dt.Columns.Add();
                        matrix.Each(row => dt.Rows.Add(row));
                        var codification = new Codification(dt);
                        // Accord's Codification learns a mapping from each column's distinct
                        // strings to integer codes and applies it to the same table.
                        var resultMatrix = codification.Apply(dt);
                        // The coded table is turned into a jagged array and each row is boxed into
                        // an object array.
                        return Accord.Math.Matrix.ToJagged(resultMatrix).Select(row => row.Cast<object>().ToArray()).ToArray();
                    }),
                  new BuiltInFunction(typeof(BaseContext), "OneHot", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix"),
                        },
                    (context, args) =>
                    {
                        // The cells are converted to integers; an empty matrix returns an empty
                        // array.
                        var matrix = Functions.GetAsMatrix(context.EvaluateChildExpression(args.Parameters[0], CultureInfo.InvariantCulture, false),x => Convert.ToInt32(x));
                        if (matrix.Length == 0) return new object[0];
                        // Each column is one-hot encoded from its integer values and the encodings
                        // are joined side by side, so a column with values 0, 2 and 1 becomes
                        // three columns with a single 1 per row.
                        return
                            Accord.Math.Matrix.Concatenate(
                            matrix[0]
                            .Select((col, i) => Accord.Math.Jagged.OneHot(matrix.Select(row => row[i]).ToArray())).ToArray())
                            .Select(row => row.Cast<object>().ToArray()).ToArray();
                    }),
                  new BuiltInFunction(typeof(BaseContext), "Zip", new[] {
                            new FunctionDefinition.ParameterDefinition("arrays",true,true) },
                    (context, args) =>
                    {
                        // Every argument is evaluated with the invariant culture and converted to
                        // an array.
                        var arrays = args.Parameters.Select(p=>context.EvaluateChildExpression(p,CultureInfo.InvariantCulture,false)).ToArray().Select(p=>Functions.ConvertToArray(p,false,false)).ToArray();
                        var len = arrays[0].Length;
                        arrays.Each(a =>
                        {
                            // All arrays must have the first array's length; any difference is a
                            // calculation error.
                            if(a.Length!=len)
                            {
                                throw new CalculationException("All the arrays must be of the same length when using zip -function");
                            }
                        });
                        var result = new List<object[]>(len);
                        for (var i = 0; i < len; i++)
                            result.Add(arrays.Select(a => a[i]).ToArray());
                        return result.ToArray();
                    }),
                  new BuiltInFunction(typeof(BaseContext), "ArgMax", new[] {
                            new FunctionDefinition.ParameterDefinition("array"),
                            new FunctionDefinition.ParameterDefinition("valueExpression") },
                    (context, args) =>
                    {
                        // ArgMax and ArgMin share ArgMinMax and differ only in the boolean, true
                        // here for the maximum.
                        return ArgMinMax(context, args, true);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "ArgMin", new[] {
                            new FunctionDefinition.ParameterDefinition("array"),
                            new FunctionDefinition.ParameterDefinition("valueExpression") },
                    (context, args) =>
                    {
                        // False selects the minimum in the shared helper.
                        return ArgMinMax(context, args, false);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "OrderByTop",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("array"),
                        new FunctionDefinition.ParameterDefinition("orderExpression")
                        },
                    function: (context, args) =>
                    {
                        // Sorts only the top-level items, without ModifyArray, using each item as
                        // the context for the key expression.
                        var items = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), false, false);
                        return items.OrderBy(item => context.EvaluateChildExpression(args.Parameters[1], item, makeImmutable: false)).ToArray();

                    }),
                  new BuiltInFunction(typeof(BaseContext), "Percentile",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object"),
                        new FunctionDefinition.ParameterDefinition("percentiles"),
                        new FunctionDefinition.ParameterDefinition("defaultValue",false,false)
                        },
                    function: (context, args) =>
                    {
                        var obj = context.EvaluateChildExpression(args.Parameters[0]);
                        var percentiles = context.EvaluateChildExpression(args.Parameters[1]);
                        var defValue = args.Parameters.Length > 2 ? context.EvaluateChildExpression(args.Parameters[2]) : null;
                        // All three values, the source, the percentiles and the optional default,
                        // are evaluated before Percentile is called.
                        return Percentile(context, obj, percentiles, defValue);
                    }),
                  new BuiltInFunction(typeof(BaseContext), "ToJson",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("object")
                        },
                    function: (context, args) =>
                    {
                        // Without an argument, the chained value is serialized instead.
                        return Functions.ToJson(args.Parameters.Length == 1 ? context.EvaluateChildExpression(args.Parameters[0]) : context.Root);
                    }),
                   new BuiltInFunction(typeof(BaseContext), "ParseJson",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("jsonString")
                        },
                    function: (context, args) =>
                    {
                        // MaxJsonLength is raised to int.MaxValue so that long JSON strings are
                        // not rejected by the serializer's default length limit.
                        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                        var jsonString = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        // Deserializing to object gives dictionaries for JSON objects and arrays
                        // for JSON arrays.
                        return serializer.Deserialize<object>(jsonString);
                    }),
                   new BuiltInFunction(typeof(BaseContext), "WriteLog",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("message")
                        },
                    function: (context, args) =>
                    {
                        var message = context.EvaluateChildExpression(args.Parameters[0]);
                        // The message is logged as a user log entry, and the value is returned
                        // unchanged so WriteLog can be chained.
                        ProgressHelper.AddMessage(message.ToPrettyString(), ErrorCode.Expression_language_user_defined_log_message);
                        return message;
                    }),
                   new BuiltInFunction(typeof(BaseContext), "Agglomerative", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix"),
                        new FunctionDefinition.ParameterDefinition("k"),
                        new FunctionDefinition.ParameterDefinition("distanceFunction",false, false),
                        new FunctionDefinition.ParameterDefinition("initialClusterCenters",false, false),
                        new FunctionDefinition.ParameterDefinition("parameters",false, false)
                        },
                    (context, args) =>
                    {
                        // Agglomerative clustering is delegated, with the result returned through
                        // the out parameter.
                        context.Agglomerative(args, out object result);
                        return result;
                    }),
                  new BuiltInFunction(typeof(BaseContext), "MlModel",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("modelType"),
                        new FunctionDefinition.ParameterDefinition("parameters",false,false)
                        },
                    function: (context, args) =>
                    {
                        // Model parameters default to an empty dictionary when the second argument
                        // is absent.
                        var variables = new Dictionary<string, string>();
                        var modelType = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);

                        if (args.Parameters.Length > 1)
                        {
                            variables = Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]));
                        }
                        return new MLModel(modelType, variables);
                    }),
                     new BuiltInFunction(typeof(BaseContext), "AsParallel",
                    parameters: new[] {
                        new FunctionDefinition.ParameterDefinition("parameters")
                        },
                    function: (context, args) =>
                    {
                        // An absent argument leaves an empty dictionary, so GetParameterValue
                        // falls back to the value 1 given to it.
                        var parameters = new Dictionary<string, string>();

                        if(args.Parameters.Length > 0) {
                            parameters = Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[0]));
                        }
                        var taskSize = Selvano.Utils.Functions.GetParameterValue(parameters, "ParallelTaskSize", 1, true);
                        // The task size is written to the context's shared visitor, so it stays in
                        // effect for later evaluations that use the same visitor.
                        context.Visitor.ParallelTaskSize = taskSize;
                        // The chained value is returned unchanged so the call can sit inside a
                        // chain.
                        return context.Root;
                    }),
                   new BuiltInFunction(typeof(BaseContext), "Transpose", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix")
                        },
                    (context, args) =>
                    {
                        // Rows become columns, with the width taken from the first row: [[1, 2,
                        // 3], [4, 5, 6]] gives [[1, 4], [2, 5], [3, 6]]. An empty matrix is
                        // returned as it is.
                        var matrix = Functions.GetAsMatrix(context.EvaluateChildExpression(args.Parameters[0]));
                        return
                            matrix.Length == 0 ?
                                matrix : 
                                matrix[0].Select((item, index) => matrix.Select(row => row[index]).ToArray()).ToArray();
                    }),
                   new BuiltInFunction(typeof(BaseContext), "ToDataFrame", new[] {
                        new FunctionDefinition.ParameterDefinition("matrix"),
                        new FunctionDefinition.ParameterDefinition("columns",false)
                        },
                    (context, args) =>
                    {
                        // allowProperties is passed as true when the matrix is read.
                        var matrix = Functions.GetAsMatrix(context.EvaluateChildExpression(args.Parameters[0]), allowProperties: true);
                        int colCount; string[] columns;
                        if(args.Parameters.Length == 1)
                        {
                            // Without labels, the columns are named "0", "1" and so on, one per
                            // value in the first row.
                            colCount = matrix.Length == 0 ? 0 : matrix[0].Length;
                            columns = Enumerable.Range(0, colCount).Select(index => index.ToString()).ToArray();
                        }
                        else
                        {
                            // Labels are cast to string, so each label must already be a string.
                            columns = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[1]),false,false).Cast<string>().ToArray();
                            colCount = matrix.Length == 0 ? 0 : matrix[0].Length;
                            // The label count must equal the data's column count, except when the
                            // matrix has no rows.
                            if (matrix.Length != 0 && columns.Length != colCount)
                            {
                                throw new CalculationException(string.Format("ToDataFrame: Number of columns in data ({0}) and number of columns labels given ({1}) must match", colCount, columns.Length));
                            }
                        }

                        return new SimpleDataTable(matrix, columns);
                    }),
                   new BuiltInFunction(typeof(BaseContext), "JoinWith", new[] {
                        new FunctionDefinition.ParameterDefinition("otherArray"),
                        new FunctionDefinition.ParameterDefinition("keyFunctions",true),
                        new FunctionDefinition.ParameterDefinition("joinType",false)
                        },
                    (context, args) =>
                    {
                        // The left side is the chained value, context.Root, and the right side is
                        // the first argument.
                        object otherParent = context.EvaluateChildExpression(args.Parameters[0]);
                        var left = Functions.ConvertToArray(context.Root, false, false);
                        var right = Functions.ConvertToArray(otherParent, false, false);
                        // Key functions arrive as FunctionDefinition values; one key function is
                        // used for both sides, and two give separate left and right keys.
                        var keyExpressions = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[1]),true,false).Cast<FunctionDefinition>().ToArray();

                        if (keyExpressions.Length < 1)
                            throw new CalculationException("JoinWith() requires at least one key expression to operate");
                        // The join type is parsed case-insensitively; a missing or unrecognized
                        // value gives an inner join.
                        if (args.Parameters.Length <= 2 || !Enum.TryParse<JoinType>( Convert.ToString(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture), true, out var joinType))
                            joinType = JoinType.Inner;

                        FunctionDefinition keyExpressionLeft = keyExpressions[0];
                        FunctionDefinition keyExpressionRight = keyExpressions.Length > 1 ? keyExpressions[1] : keyExpressionLeft;
                        // The right side is indexed once by key. Null keys become _nullValue, so a
                        // null key on the left matches a null key on the right.
                        var rightLookup = right.ToLookup(item => context.EvaluateChildExpression(keyExpressionRight.Expression, item, false) ?? _nullValue, row => row);
                        object result;
                        if (joinType == JoinType.LeftOuter)
                            result = left.SelectMany(leftItem =>
                            {
                                // A left outer join keeps left items without a match, paired with
                                // null: left [a, b] and right [x] with only a matching x give [[a,
                                // x], [b, null]].
                                var key = context.EvaluateChildExpression(keyExpressionLeft.Expression, leftItem, false) ?? _nullValue;
                                var res = rightLookup[key].Select(rightItem => new[] { leftItem, rightItem }).ToArray();
                                if (!res.Any())
                                    return new[] { new[] { leftItem, null } };
                                return res;
                            }).ToArray();
                        else
                            result = left.SelectMany(leftItem =>
                            {
                                // An inner join drops left items without a match, so the same
                                // example gives [[a, x]]; a left item matching several right items
                                // yields one row per match.
                                var key = context.EvaluateChildExpression(keyExpressionLeft.Expression, leftItem, false) ?? _nullValue;
                                return rightLookup[key].Select(rightItem => new[] { leftItem, rightItem }).ToArray();
                            }).ToArray();

                        // Each pair becomes a row of a two-column table whose columns are left and
                        // right.
                        return new SimpleDataTable((object[][])result, new[] { "left", "right" });
                    }),
                   new BuiltInFunction(typeof(BaseContext), "ImportOdbc", new[] {
                        new FunctionDefinition.ParameterDefinition("connectionString"),
                        new FunctionDefinition.ParameterDefinition("query")
                        },
                    (context, args) =>
                    {
                        // Both strings are evaluated before the permission check.
                        var connString = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                        var query = Convert.ToString(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                        // External data sources must be allowed by configuration, otherwise a
                        // calculation error is thrown.
                        if (!context.IsExternalDatasourcesAllowed())
                            throw new CalculationException("Using ImportODBC() is not allowed in the used ProcessAnalyzer database. Use \"AllowExternalDatasources\" configuration to enable this functionality.");
                        return SimpleDataTable.ReadOdbcTable(connString, query);
                    }),
                   new BuiltInFunction(typeof(BaseContext), "ReadSap", new[] {
                        new FunctionDefinition.ParameterDefinition("parameters"),
                        new FunctionDefinition.ParameterDefinition("sapwhereclauseselectvalues",false)
                        },
                    (c, args) =>
                    {
                        // The permission check runs before any argument is evaluated.
                        if (!c.IsExternalDatasourcesAllowed())
                            throw new CalculationException("Using ReadSap() is not allowed in the used ProcessAnalyzer database. Use \"AllowExternalDatasources\" configuration to enable this functionality.");
                        // Parameters default to an empty dictionary when no argument is given.
                        var parameters = args.Parameters.Length != 0 ? Functions.ConvertToDictionary(c.EvaluateChildExpression(args.Parameters[0])) : new Dictionary<string, string>();

                        var sapWhereClauseSelectValues = new List<string>();
                        if (args.Parameters.Length > 1)
                        {
                            var obj = c.EvaluateChildExpression(args.Parameters[1]);
                            // The optional second argument must be an array whose elements are
                            // strings.
                            var objType = obj.GetType();
                            if(!objType.IsArray)
                            {
                                throw new CalculationException("ReadSap() second parameter 'SapWhereClauseSelectValues' must be array of strings.");
                            }

                            sapWhereClauseSelectValues = ((Array)obj).Cast<string>().ToList();
                            // Providing values also sets an extra parameter entry that tells the
                            // import to take its select values from this list.
                            parameters["SapWhereClauseSelect"] = "From SapWhereClauseSelectValues";
                        }

                        // The integrator, the returned streams and the timer are disposed in
                        // reverse order when this block exits.
                        using (var sapIntegrator = new Integration.Sap("ReadSap"))
                        using (var stream = sapIntegrator.SapQueryImport(null, false, parameters, (sapWhereClauseSelect, action) =>
                        {
                            // The callback forwards each request to GetSelectFirstColumnResult
                            // with the captured list of values.
                            sapIntegrator.GetSelectFirstColumnResult(sapWhereClauseSelect, sapWhereClauseSelectValues, action);
                        }))
                        using (new DebugTimer())
                        {
                            // A null result from the import gives null rather than an empty table.
                            if (stream == null)
                                return null;
                            // Only the first returned stream is turned into a table.
                            return SimpleDataTable.Deserialize(stream[0]);
                        }
                    }),
                   new BuiltInFunction(typeof(BaseContext), "ReadWebService", new[] {
                            new FunctionDefinition.ParameterDefinition("parameters")
                            },
                    (c, args) =>
                    {
                        if (!c.IsExternalDatasourcesAllowed())
                            throw new CalculationException("Using ReadWebService() is not allowed in the used ProcessAnalyzer database. Use \"AllowExternalDatasources\" configuration to enable this functionality.");
                        var parameters = args.Parameters.Length != 0 ? Functions.ConvertToDictionary(c.EvaluateChildExpression(args.Parameters[0])) : new Dictionary<string, string>();
                        // The status output is ignored; only the result is returned.
                        Integration.WebService.CallWebService(out var status, out var result, parameters, true);
                        return result;
                    }),
            });

            // Properties are computed on each read from the current context. Now is local time,
            // and the memory figures are fetched fresh, with a new ComputerInfo for each
            // system-memory read.
            FunctionLibrary.Instance.RegisterProperties(new[] {
                        new BuiltInProperty(typeof(BaseContext),"_", context => context.Root),
                        new BuiltInProperty(typeof(BaseContext),"Now", context => DateTime.Now),
                        new BuiltInProperty(typeof(BaseContext),"Null", context => null),
                        new BuiltInProperty(typeof(BaseContext),"_remove", context => RemoveLeafResult.Instance),
                        new BuiltInProperty(typeof(BaseContext),"_empty", context => EmptyResult.Instance),
                        new BuiltInProperty(typeof(BaseContext),"CalcId", context => context.Root is ICalcObject obj ? (object)obj.CalcId : EmptyResult.Instance),
                        new BuiltInProperty(typeof(BaseContext),"CalculationContextTypeName", context => Functions.FormatContextTypeForCalculationContext(context.GetCalculationContextTypeForObject(context.Root).Name)),
                        new BuiltInProperty(typeof(BaseContext),"InternalTypeName", context => context.Root==null?"null":context.Root.GetType().Name),
                        new BuiltInProperty(typeof(BaseContext),"UsedProcessMemory", context => GC.GetTotalMemory(false)),
                        new BuiltInProperty(typeof(BaseContext),"TotalPhysicalMemory", context => new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory),
                        new BuiltInProperty(typeof(BaseContext),"TotalVirtualMemory", context => new Microsoft.VisualBasic.Devices.ComputerInfo().TotalVirtualMemory),
                        new BuiltInProperty(typeof(BaseContext),"AvailablePhysicalMemory", context => new Microsoft.VisualBasic.Devices.ComputerInfo().AvailablePhysicalMemory),
                        new BuiltInProperty(typeof(BaseContext),"AvailableVirtualMemory", context => new Microsoft.VisualBasic.Devices.ComputerInfo().AvailableVirtualMemory),
                    }
                );

            // The four properties below list the library's own contents; they are added only when
            // the boolean argument is false.
            if (!fromProcessAnalyzerCore)
            {
                FunctionLibrary.Instance.RegisterProperties(new[] {
                    new BuiltInProperty(typeof(BaseContext), "BuiltInFunctions", context =>
                    {
                        // Functions with no context name apply everywhere; the others are included
                        // only when they match the type name of the chained value's calculation
                        // context.
                        var contextName = Functions.FormatContextTypeForCalculationContext(context.GetCalculationContextTypeForObject(context.Root).Name);
                        return FunctionLibrary.Instance.Functions.Where(f => f.ContextName == null || contextName == f.ContextName).OrderBy(f => f.Name).Cast<object>().ToArray();
                    }),
                    new BuiltInProperty(typeof(BaseContext), "AllBuiltInFunctions", context =>
                    {
                        // Every registered function, sorted by name, whatever the context.
                        return FunctionLibrary.Instance.Functions.OrderBy(f => f.Name).Cast<object>().ToArray();
                    }),
                    new BuiltInProperty(typeof(BaseContext), "BuiltInProperties", context =>
                    {
                        // Same filtering as BuiltInFunctions, applied to properties.
                        var contextName = Functions.FormatContextTypeForCalculationContext(context.GetCalculationContextTypeForObject(context.Root).Name);
                        return FunctionLibrary.Instance.Properties.Where(f => f.ContextName == null || contextName == f.ContextName).OrderBy(f => f.Name).Cast<object>().ToArray();
                    }),
                    new BuiltInProperty(typeof(BaseContext), "AllBuiltInProperties", context =>
                    {
                        // Every registered property, sorted by name.
                        return FunctionLibrary.Instance.Properties.OrderBy(f => f.Name).Cast<object>().ToArray();
                    }) });
            }
        }
    }
}
