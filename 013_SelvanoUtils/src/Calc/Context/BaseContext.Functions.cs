/*
 * Registers the expression language's built-in functions and global properties for BaseContext
 * with the shared FunctionLibrary instance. Each entry pairs a name and parameter definitions with
 * a lambda that receives the evaluating context and the unevaluated argument expressions, so a
 * function evaluates only the arguments it needs, in the order it chooses, through
 * EvaluateChildExpression. OptimizedFunction entries also supply a second lambda that works on an
 * already evaluated value, and most wrappers just evaluate the argument and pass it on.
 * Aggregations and array operations go through ReplaceLeafValues or ModifyArray, which apply them
 * at a chosen depth of nested or hierarchical arrays instead of only at the top level. Flags mark
 * entries as constant-foldable, potentially long-running or needing full functionality, and the
 * introspection properties are added last, depending on the method's boolean.
 */
#nullable enable

using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;
using Accord.Math;
using Accord.Math.Distances;
using Accord.Statistics.Filters;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Domain;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using static Selvano.Utils.Calc.FunctionDefinition;

namespace Selvano.Utils.Calc.Context;

public abstract partial class BaseContext
{
    /// <summary>
    /// Must run before any expression uses these names. Functions are registered first, then the
    /// common properties, and the four properties that list the library's own functions and
    /// properties are added only when fromProcessAnalyzerCore is false. Nothing here checks for an
    /// earlier registration, so any handling of repeated calls rests with FunctionLibrary.
    /// </summary>
    public static void RegisterToFunctionLibrary(bool fromProcessAnalyzerCore)
    {
        // The whole function set is passed as one collection expression. Two names, Round and
        // ForEach, appear twice in it with different parameter lists, and every lambda gets the
        // calling context plus args, whose Parameters hold the raw argument expressions.
        FunctionLibrary.Instance.RegisterFunctions<BaseContext>(
        [
            Function("Catch",
                [
                    new FunctionDefinition.ParameterDefinition(isNotNullValueExpression: true, isRepeating: true, name: "expression"),
                    NotNullValueExpressionArg("resultIfException")
                ],
                (context, args) =>
                {
                    // Catch evaluates every argument except the last, in order, and returns only
                    // the value of the final one evaluated. For Catch(a, b, fallback), a and then
                    // b are evaluated and b's value is returned. The last argument is the fallback
                    // and is evaluated only when one of the earlier arguments throws.
                    try
                    {
                        var item = (object?) null;
                        // Take(Length - 1) holds the fallback back. If only one argument is given,
                        // nothing is evaluated in the try block and item stays null.
                        foreach (var value in args.Parameters.Take(args.Parameters.Length - 1))
                            item = context.EvaluateChildExpression(value);
                        return item;
                    }
                    catch (ReturnException)
                    {
                        // A ReturnException is passed on unchanged, so a return from inside the
                        // guarded expressions still leaves the enclosing evaluation instead of
                        // being replaced by the fallback value.
                        throw;
                    }
                    catch (CalculationException)
                    {
                        // An ordinary calculation error is swallowed without a message, and the
                        // value of the last argument becomes the result.
                        return context.EvaluateChildExpression(args.Parameters[^1]);
                    }
                    catch (Exception exc)
                    {
                        // Any other exception also falls back to the last argument, but first the
                        // full exception text is logged as a notification, so unexpected failures
                        // still leave a trace.
                        ProgressHelper.AddMessage(
                            "Non-calculation exception was caught while evaluating an expression: " + exc, ErrorCode.Notification,
                            nameof(RegisterToFunctionLibrary));
                        return context.EvaluateChildExpression(args.Parameters[^1]);
                    }
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("Abs", [NumberArg("number")],
                (context, args, func) => Math.Abs(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture)),
                (context, obj) => Math.Abs(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            Function("Random", [], (_, _) => Random.Shared.NextDouble()),
            OptimizedFunction("Hash", [AnythingArg("inputString")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => HashGenerator.ComputeHashString(obj?.ToString()), FlagsType.IsConstantFoldable),
            OptimizedFunction("Acos", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Acos(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Asin", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Asin(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Atan", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Atan(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Ceiling", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => (long) Math.Ceiling(Convert.ToDouble(obj, CultureInfo.InvariantCulture)),
                FlagsType.IsConstantFoldable),
            OptimizedFunction("Cos", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Cos(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Exp", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Exp(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Floor", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => (long) Math.Floor(Convert.ToDouble(obj, CultureInfo.InvariantCulture)),
                FlagsType.IsConstantFoldable),
            Function("IEEERemainder", [NumberArg("number"), NumberArg("y")],
                (context, args) => Math.IEEERemainder(
                    Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture),
                    Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture)),
                FlagsType.IsConstantFoldable),
            Function("Log", [NumberArg("number"), NumberArg("newBase", false)],
                (context, args) => args.Parameters.Length == 1
                    ? Math.Log(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture))
                    : Math.Log(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture),
                        Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture)),
                FlagsType.IsConstantFoldable),
            OptimizedFunction("Log10", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Log10(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            Function("Pow", [NumberArg("number"), NumberArg("power")],
                (context, args) => Math.Pow(Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture),
                    Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture)),
                FlagsType.IsConstantFoldable),
            Function("Round", [NumberArg("number"), NumberArg("precision")],
                (context, args) => Round(context, context.EvaluateChildExpression(args.Parameters[0]), context.EvaluateChildExpression(args.Parameters[1]))),
            Function("Round", [NumberArg("precision")],
                (context, args) =>
                {
                    // This overload takes only the precision and rounds the chained context value
                    // (Root), so a value piped into Round needs no explicit number argument. Both
                    // Round overloads share the same Round helper and are not marked
                    // constant-foldable.
                    var value = context.Root;
                    var precision = context.EvaluateChildExpression(args.Parameters[0]);
                    return Round(context, value, precision);
                }),
            OptimizedFunction("Sign", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => (long) Math.Sign(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Sin", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Sin(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Sqrt", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Sqrt(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Tan", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Tan(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            OptimizedFunction("Truncate", [NumberArg("number")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Math.Truncate(Convert.ToDouble(obj, CultureInfo.InvariantCulture)), FlagsType.IsConstantFoldable),
            Function("If",
                [
                    AnythingArg("condition"), NotNullValueExpressionArg("trueExpression"),
                    NotNullValueExpressionArg("falseExpression")
                ],
                (context, args) => Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture)
                    ? context.EvaluateChildExpression(args.Parameters[1])
                    : context.EvaluateChildExpression(args.Parameters[2]),
                FlagsType.IsConstantFoldable),
            Function("Let",
                [
                    new FunctionDefinition.ParameterDefinition(
                        additionalAvailableTypes: FunctionArgument.AllWithoutArrays,
                        defaultValue: NotSet,
                        stringValueType: StringValueType.VariableName, isNotNullValueExpression: true,
                        name: "name"),
                    NotNullValueExpressionArg("value")
                ],
                (context, args) =>
                {
                    // ModifyVariable reads the name and value from args and writes the assigned
                    // value back through the ref parameter, and that value is the result of Let.
                    // Let differs from Set only in passing true here and in declaring its name
                    // parameter as a not-null value expression.
                    object? valueObject = null;
                    context.ModifyVariable(args, ref valueObject, true);
                    return valueObject;
                }),
            Function("Set",
                [
                    new FunctionDefinition.ParameterDefinition(
                        additionalAvailableTypes: FunctionArgument.AllWithoutArrays, defaultValue: NotSet,
                        stringValueType: StringValueType.VariableName,
                        name: "name"),
                    NotNullValueExpressionArg("value")
                ],
                (context, args) =>
                {
                    // Same flow as Let, but ModifyVariable gets false. The value that was assigned
                    // is returned, so Set can sit in the middle of a chain.
                    object? valueObject = null;
                    context.ModifyVariable(args, ref valueObject, false);
                    return valueObject;
                }),
            Function("Def",
            [
                StringArg("name"),
                ExpressionArg("parameters", false, true),
                NotNullValueExpressionArg("expression")
            ],
            (context, args) =>
            {
                // Def reads the function name from the first argument, the parameter names from
                // every argument between the first and the last, and keeps the last argument
                // unevaluated as the body. For Def("f", "x", "y", x + y), the name is "f", the
                // parameters are ["x", "y"] and the body is the expression x + y, stored through
                // SetFunction.
                var functionName = context.EvaluateChildExpression(args.Parameters[0])?.ToString();
                var parameters = new List<string>();
                // The loop starts at 1 and stops before the last index, so with only a name and a
                // body the parameter list is empty.
                for (var i = 1; i < args.Parameters.Length - 1; i++)
                    parameters.Add(context.EvaluateChildExpression(args.Parameters[i]).ToString()!);

                return context.SetFunction(functionName!, parameters, args.Parameters[^1], false);
            }),
            Function("Average", [ArrayOfNumbersObjectsAndDates("array"), AnythingArg("defaultValue", false)],
                (context, args) =>
                {
                    // The default is evaluated once, up front, and stays null when not given. It
                    // becomes the result for every leaf that is not a non-empty collection.
                    var result = context.EvaluateChildExpression(args.Parameters[0]);
                    var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;

                    // ReplaceLeafValues at level 1 swaps each innermost collection for its
                    // average, so a nested array yields one average per group instead of a single
                    // value for the whole structure.
                    result = context.ReplaceLeafValues(result, 1, item =>
                    {
                        // The leaf is unwrapped first, so collections held in wrapper objects are
                        // still averaged. Empty collections and non-collections fall through to
                        // the default.
                        item = item.SafeGetPrimitiveObject();
                        if (item is ICollection collection && collection.Count > 0)
                        {
                            var values = collection.Cast<object>().ToList();
                            var first = values.First();

                            // The type of the first element chooses the arithmetic for the whole
                            // collection, and every other element is converted the same way.
                            // DateTimes are averaged by ticks as doubles and truncated back to
                            // long ticks, so 06:00 and 08:00 on the same day give 07:00.
                            if (first is DateTime)
                            {
                                return new DateTime((long) values.Select(dt => Convert.ToDouble(Convert.ToDateTime(dt).Ticks, CultureInfo.InvariantCulture))
                                    .Average());
                            }

                            // TimeSpans are also averaged by ticks: one hour and two hours give
                            // one and a half hours.
                            if (first is TimeSpan)
                            {
                                return new TimeSpan((long) values.Select(ts => Convert.ToDouble(((TimeSpan) ts).Ticks, CultureInfo.InvariantCulture))
                                    .Average());
                            }

                            // Every other first-element type is treated as numeric, and each
                            // element is converted to double with the invariant culture, so [1, 2,
                            // 4] averages to 2.333… as a double.
                            return values.Select(i => Convert.ToDouble(i, CultureInfo.InvariantCulture)).Average();
                        }

                        return defValue;
                    });
                    return result;
                }, FlagsType.IsConstantFoldable),
            Function("Recurse",
                [
                    ExpressionArg("expression"), NotNullValueExpressionArg("stopConditionExpression", false),
                    IntegerArg("maximumDepth", false)
                ],
                (context, args) => context.Recurse(context.Root, args.Parameters)),
            Function("RecurseWithHierarchy",
                [
                    ExpressionArg("expression"), ExpressionArg("stopConditionExpression", false),
                    IntegerArg("maximumDepth", false)
                ],
                (context, args) => context.RecurseWithHierarchy(context.Root, args.Parameters)),
            Function("RecursiveFind",
                [
                    new FunctionDefinition.ParameterDefinition("expression"),
                    NotNullValueExpressionArg("findConditionExpression"),
                    ExpressionArg("stopConditionExpression", false), BooleanArg("continueAfterFinding", false),
                    IntegerArg("maximumDepth", false)
                ],
                (context, args) => context.RecursiveFind(context.Root, args.Parameters)),
            Function("For",
                [
                    StringArg("propertyName"), NotNullValueExpressionArg("initialValue"),
                    ExpressionArg("condition"), NotNullValueExpressionArg("iterationStep"),
                    NotNullValueExpressionArg("expression")
                ],
                (context, args) =>
                {
                    // For binds the loop variable, then on each pass checks the condition,
                    // evaluates the body and only then evaluates the step, so the body sees the
                    // current value. For("i", 0, i < 3, i + 1, i * 2) yields [0, 2, 4]. A
                    // condition that is false at the start yields an empty array, and nothing here
                    // limits the number of passes.
                    var name = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    var value = context.EvaluateChildExpression(args.Parameters[1]);
                    // The loop variable lives in the calling context itself, so the condition,
                    // step and body expressions all read it by name, and after the loop it still
                    // holds the last step value.
                    context.CreateVariable(name, value, false);
                    var list = new List<object?>();
                    while (Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture))
                    {
                        var obj = context.EvaluateChildExpression(args.Parameters[4]);
                        list.Add(obj);
                        value = context.EvaluateChildExpression(args.Parameters[3]);

                        // The step result is written back before the condition is checked again.
                        // Without this the condition would keep seeing the initial value.
                        context.CreateVariable(name, value, false);
                    }

                    return list.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("ForEach",
                [StringArg("propertyName"), ArrayWithAnyObjectArg("iteratedValue"), NotNullValueExpressionArg("expression")],
                (context, args) =>
                {
                    // The array comes from GetContextArray, and a null result is rejected with a
                    // calculation error. Each element is bound to the named variable before the
                    // body is evaluated, so the output has one result per element, in the same
                    // order.
                    var name = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    var array = Selvano.Utils.Calc.Functions.GetContextArray(context.EvaluateChildExpression(args.Parameters[1]));
                    if (array == null)
                        throw new CalculationException("The second argument of ForEach must be an array");
                    var list = new List<object?>(array.Length);
                    foreach (var value in array)
                    {
                        context.CreateVariable(name, value, false);
                        var result = context.EvaluateChildExpression(args.Parameters[2]);
                        list.Add(result);
                    }

                    return list.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("FindRepeats",
                [
                    ArrayArg("array"), IntegerArg("minimumRepeatLength", false), BooleanArg("longestRepeatsOnly", false)
                ],
                (context, args) =>
                {
                    // FindRepeats looks for runs of equal consecutive elements that occur more
                    // than once. The optional minimum length defaults to 0, so every repeat of
                    // length 1 or more is kept, and longestRepeatsOnly defaults to false.
                    var value = context.EvaluateChildExpression(args.Parameters[0]);
                    var minRepeatLength = 0;
                    if (args.Parameters.Length > 1)
                        minRepeatLength = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                    var longestRepeatsOnly = false;
                    if (args.Parameters.Length > 2)
                        longestRepeatsOnly = Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[2]));
                    var array = Selvano.Utils.Calc.Functions.GetContextArray(value);
                    if (array == null)
                        throw new CalculationException("The first argument of FindRepeats must be an array");
                    // Repeats are grouped by the index where their first occurrence starts, then
                    // by run length. Each list holds that start index followed by the start index
                    // of every later occurrence.
                    var foundRepeats =
                        new Dictionary<int, Dictionary<int, List<int>>>();
                    // foundObjects holds the keys of sequences already recorded from an earlier
                    // start index, so a run found again from a later position is not reported a
                    // second time.
                    var foundObjects = new HashSet<string>();
                    // addRepeat records one occurrence and returns whether it was accepted. Runs
                    // shorter than the minimum and sequences already recorded from an earlier
                    // start are refused, and only accepted keys are buffered for foundObjects.
                    Func<string, int, int, int, bool> addRepeat = (key, first, current, length) =>
                    {
                        if (length < minRepeatLength) return false;
                        if (foundObjects.Contains(key)) return false;
                        if (!foundRepeats.TryGetValue(first, out var lengths))
                            lengths = foundRepeats[first] = new Dictionary<int, List<int>>();
                        if (!lengths.TryGetValue(length, out var items))
                            items = lengths[length] = [first];
                        items.Add(current);

                        return true;
                    };
                    // Keys are buffered here and merged into foundObjects only after every j for
                    // the current i is done. This lets several later occurrences of the same
                    // sequence join the same list instead of being refused after the first.
                    var newObjects = new HashSet<string>();
                    for (var i = 0; i < array.Length; i++)
                    {
                        var thisItem = array[i];
                        // The key of a sequence is the text of its elements' hash codes joined
                        // with "-". It grows by one element for each extra matching position.
                        var hash = thisItem.GetHashCode().ToString();
                        for (var j = i + 1; j < array.Length; j++)
                        {
                            var otherItem = array[j];
                            // Each later equal element starts a candidate run of length 1. For [a,
                            // b, a, b], i = 0 and j = 2 record [a] at [0, 2], and the extension
                            // below records [a, b] at [0, 2].
                            if (!thisItem.Equals(otherItem)) continue;
                            var length = 1;
                            if (addRepeat(hash, i, j, length)) newObjects.Add(hash);
                            var otherHash = hash;
                            // The run is extended while the position after j's side is inside the
                            // array and both sides keep matching. Since i < j, the index on the i
                            // side is always valid as well.
                            while (j + length < array.Length)
                            {
                                var thisItem2 = array[i + length];
                                var otherItem2 = array[j + length];
                                if (!thisItem2.Equals(otherItem2)) break;
                                otherHash = otherHash + "-" + thisItem2.GetHashCode();
                                if (addRepeat(otherHash, i, j, length + 1)) newObjects.Add(otherHash);
                                ++length;
                            }
                        }

                        // Continuing the [a, b, a, b] example, after i = 0 the keys of [a] and [a,
                        // b] are marked as found. At i = 1 the match with j = 3 still records [b]
                        // at [1, 3], because that key is new.
                        foundObjects.UnionWith(newObjects);
                        newObjects.Clear();
                    }

                    // Each repeat becomes a pair: the sequence, taken from the array at its first
                    // start index, and the array of start indexes. Pairs are sorted by sequence
                    // length, and only those of the greatest length are kept, most frequent first.
                    // In the example the result is [[a, b], [0, 2]].
                    if (longestRepeatsOnly)
                    {
                        var repeats = foundRepeats
                            .SelectMany(start => start.Value.Select(length =>
                                new object[][]
                                {
                                    array.Skip(start.Key).Take(length.Key).ToArray(), length.Value.Cast<object>().ToArray()
                                })).OrderByDescending(item => item[0].Length).ToArray();
                        // With no repeats the empty array is returned, and the guard keeps
                        // repeats[0] from being read.
                        if (repeats.Any())
                        {
                            var longestLength = repeats[0][0].Length;
                            repeats = repeats.Where(item => item[0].Length == longestLength).OrderByDescending(item => item[1].Length)
                                .ToArray();
                        }

                        return repeats;
                    }

                    // Without the flag every repeat is returned, longest sequence first and then
                    // by number of occurrences. In the example, [[a, b], [0, 2]] comes before the
                    // two single-element repeats.
                    var allRepeats =
                        foundRepeats
                            .SelectMany(start => start.Value.Select(length =>
                                new object[][]
                                {
                                    array.Skip(start.Key).Take(length.Key).ToArray(), length.Value.Cast<object>().ToArray()
                                })).OrderByDescending(item => item[0].Length).ThenByDescending(item => item[1].Length).ToArray();
                    return allRepeats;
                }),
            OptimizedFunction("Count", [ArrayObjectOrStringArg("object")],
                (context, args, func) =>
                {
                    // Count works on the deepest arrays. Each level-1 leaf is replaced by its
                    // element count as a long, and a leaf that is not a collection counts as 0, so
                    // [[1, 2], [3]] gives [2, 1].
                    var target = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, target);
                }, (context, target) =>
                    context.ReplaceLeafValues(target, 1, item =>
                    {
                        var collection = item.SafeGetPrimitiveObject() as ICollection;
                        return (long) (collection?.Count ?? 0);
                    }), FlagsType.IsConstantFoldable),
            Function("Sum", [ArrayOfNumbersObjectsAndDates("object"), AnythingArg("defaultValue", false)],
                (context, args) =>
                {
                    // Sum mirrors Average: there is an optional default, level-1 leaves are
                    // summed, and non-collections or empty collections return the default.
                    var result = context.EvaluateChildExpression(args.Parameters[0]);
                    var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                    return context.ReplaceLeafValues(result, 1, item =>
                    {
                        item = item.SafeGetPrimitiveObject();
                        if (item is ICollection collection && collection.Count > 0)
                        {
                            // Null elements are removed before the type check, so a collection
                            // made only of nulls returns the default. Sum([1, null, 2]) gives 3.0
                            // as a double.
                            var list = collection.Cast<object>().Where(i => i != null).ToList();
                            var first = list.FirstOrDefault();
                            if (first == null)
                                return defValue;
                            if (first is TimeSpan)
                            {
                                return new TimeSpan((long) list.Select(ts => Convert.ToDouble(((TimeSpan) ts).Ticks, CultureInfo.InvariantCulture))
                                    .Sum());
                            }

                            return list.Select(i => Convert.ToDouble(i, CultureInfo.InvariantCulture)).Sum();
                        }

                        return defValue;
                    });
                }, FlagsType.IsConstantFoldable),
            Function("Max",
                [ArrayOfNumbersObjectsAndDates("object"), AnythingArgRepeating("defaultValueOrOtherObjects")],
                (context, args) =>
                {
                    // Max has two modes that depend on the first argument. For a collection it
                    // takes the maximum at each level-1 leaf, with the second argument as the
                    // default for leaves that are not non-empty collections, and any further
                    // arguments are not used. For a scalar it compares that value with all the
                    // other arguments.
                    var result = context.EvaluateChildExpression(args.Parameters[0]);
                    if (result is ICollection)
                    {
                        var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                        return context.ReplaceLeafValues(result, 1, item =>
                        {
                            item = item.SafeGetPrimitiveObject();
                            if (item is ICollection collection && collection.Count > 0)
                            {
                                // TypeTolerantNumberComparer lets values of different numeric
                                // types be compared with each other, so the elements need not
                                // share one boxed type.
                                var max = collection.Cast<object>().Max(TypeTolerantNumberComparer.Instance);
                                return max;
                            }

                            return defValue;
                        });
                    }

                    // Scalar mode: Max(3, 7, 5) evaluates 7 and 5, appends 3 and returns 7. The
                    // position of the first argument in the list does not affect the result.
                    var list = args.Parameters.Skip(1).Select(param => context.EvaluateChildExpression(param)).ToList();
                    list.Add(result);
                    var maximum = list.Max(TypeTolerantNumberComparer.Instance);
                    return maximum;

                }, FlagsType.IsConstantFoldable),
            Function("Min",
                [ArrayOfNumbersObjectsAndDates("object"), AnythingArgRepeating("defaultValueOrOtherObjects")],
                (context, args) =>
                {
                    // Min follows the same two modes as Max, using the same comparer. With a
                    // collection, the second argument is the default for empty leaves; with a
                    // scalar, Min(3, 7, 5) returns 3.
                    var result = context.EvaluateChildExpression(args.Parameters[0]);
                    if (result is ICollection)
                    {
                        var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                        return context.ReplaceLeafValues(result, 1, item =>
                        {
                            item = item.SafeGetPrimitiveObject();
                            if (item is ICollection collection && collection.Count > 0)
                            {
                                var min = collection.Cast<object>().Min(TypeTolerantNumberComparer.Instance);
                                return min;
                            }

                            return defValue;
                        });
                    }

                    var list = args.Parameters.Skip(1).Select(param => context.EvaluateChildExpression(param)).ToList();
                    list.Add(result);
                    var minimum = list.Min(TypeTolerantNumberComparer.Instance);
                    return minimum;

                }, FlagsType.IsConstantFoldable),
            Function("In", [AnythingArg("arrayOrObject")],
                (context, args) => Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]))
                    .Contains(context.Root)),
            Function("Intersect",
                [
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, name: "firstArray"),
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, isRepeating: true, name: "otherArrays")
                ], (context, args) =>
                {
                    // The set starts from the first array, so duplicates disappear, and each
                    // further array narrows it. Intersect([1, 2, 2, 3], [2, 3, 4]) keeps 2 and 3.
                    // Membership uses the default object equality, under which a boxed long 1 and
                    // a double 1.0 are different values, and output order follows the set's
                    // enumeration.
                    var set = new HashSet<object?>(Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0])));
                    for (var i = 1; i < args.Parameters.Length; ++i)
                    {
                        var otherArray = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]));
                        set.IntersectWith(otherArray);
                    }

                    return set.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("Union",
                [
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, name: "firstArray"),
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, isRepeating: true, name: "otherArrays")
                ], (context, args) =>
                {
                    // Union adds each further array into one set, so the result has no duplicates
                    // across all the arrays, and equality works as in Intersect.
                    var set = new HashSet<object?>(Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0])));
                    for (var i = 1; i < args.Parameters.Length; ++i)
                    {
                        var otherArray = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]));
                        set.UnionWith(otherArray);
                    }

                    return set.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("Except",
                [
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, name: "firstArray"),
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, isRepeating: true, name: "otherArrays")
                ], (context, args) =>
                {
                    // Except removes from the first array's distinct values every value found in
                    // any later array. Except([1, 2, 2, 3], [2]) gives 1 and 3.
                    var set = new HashSet<object?>(Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0])));
                    for (var i = 1; i < args.Parameters.Length; ++i)
                    {
                        var otherArray = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]));
                        set.ExceptWith(otherArray);
                    }

                    return set.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("Concat",
                [
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, name: "firstArray"),
                    new FunctionDefinition.ParameterDefinition(additionalAvailableTypes: FunctionArgument.AnyArray,
                        defaultValue: NotSet, isRepeating: true, name: "otherArrays")
                ], (context, args) =>
                {
                    // Unlike the set functions, Concat keeps duplicates and order, appending each
                    // array in argument order. The chain is built lazily and materialized once at
                    // the end.
                    IEnumerable<object?> values = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]));
                    for (var i = 1; i < args.Parameters.Length; ++i)
                    {
                        var otherArray = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[i]));
                        values = values.Concat(otherArray);
                    }

                    return values.ToArray();
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("ConcatTop", [ArrayArg("object")],
                (context, args, func) =>
                {
                    // ConcatTop flattens exactly one level: the items of each inner array are
                    // joined into one array. Elements for which GetContextArray gives null add
                    // nothing, so [[1, 2], 3, [4]] gives [1, 2, 4] when 3 is not treated as an
                    // array.
                    var first = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, first);
                },
                (context, first) => Selvano.Utils.Calc.Functions.ConvertToArray(first, false).SelectMany(item =>
                {
                    var contextArray = Selvano.Utils.Calc.Functions.GetContextArray(item);
                    if (contextArray == null)
                        return Enumerable.Empty<object>();
                    return contextArray;
                }).ToArray(), FlagsType.IsConstantFoldable),
            OptimizedFunction("CountTop", [ArrayOrStringObjectArg("object")],
                (context, args, func) =>
                {
                    // CountTop counts only the top level, whereas Count counts at the leaves. A
                    // plain collection gives its Count, other values are sized through the array
                    // GetContextArray reports, and anything else gives 0. Both branches produce a
                    // long, because the conditional expression widens the int Count.
                    var obj = context.EvaluateChildExpression(args.Parameters[0]).SafeGetPrimitiveObject();
                    return func(context, obj);
                },
                (context, obj) =>
                    obj is ICollection collection
                        ? collection.Count
                        : (long) (Selvano.Utils.Calc.Functions.GetContextArray(obj, out var array,
                            out var _)
                            ? array.Length
                            : 0), FlagsType.IsConstantFoldable),
            Function("Where",
                [AnythingArg("condition"), NotNullValueExpressionArg("falseExpression", false)],
                (context, args) =>
                {
                    // Where keeps or replaces the current context value. Both arguments are
                    // evaluated first, so the false expression runs even when the condition holds.
                    // If the condition is true the unchanged Root is returned; otherwise the
                    // second argument, or EmptyResult.Instance when there is none, which marks the
                    // item as removed.
                    var first = context.EvaluateChildExpression(args.Parameters[0]);
                    var second = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : EmptyResult.Instance;
                    if (!Convert.ToBoolean(first, CultureInfo.InvariantCulture))
                        return second;
                    return context.Root;
                }),
            Function("Median",
                [ArrayOfNumbersObjectsAndDates("object"), AnythingArg("defaultValue", false)],
                (context, args) =>
                {
                    // Median uses the same leaf-level pattern as Average, handing each non-empty
                    // level-1 collection to CalculateMedian and using the default everywhere else.
                    var result = context.EvaluateChildExpression(args.Parameters[0]);
                    var defValue = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                    return context.ReplaceLeafValues(result, 1, item =>
                    {
                        item = item.SafeGetPrimitiveObject();
                        if (item is ICollection col && col.Count > 0)
                        {
                            return CalculateMedian(col);
                        }

                        return defValue;
                    });
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("IsArray", [AnythingArg("object")],
                (context, args, func) =>
                {
                    // The value is unwrapped before the test, so a wrapped collection still counts
                    // as an array.
                    var target = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, target);
                },
                (context, obj) => obj.SafeGetPrimitiveObject() is ICollection, FlagsType.IsConstantFoldable),
            OptimizedFunction("IsNull", [AnythingArg("object")],
                (context, args, func) =>
                {
                    var target = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, target);
                }, (context, result) =>
                {
                    // For a value with an array structure, the null test is applied through
                    // ReplaceLeafValues at level 0 rather than the level 1 the aggregates use, and
                    // the array shape is kept. A scalar is tested directly and yields a single
                    // boolean.
                    Func<object?, object> convert = item => EvaluationVisitor.IsNullValue(item.SafeGetPrimitiveObject());
                    if (result.GetContextArray() != null)
                    {
                        result = context.ReplaceLeafValues(result, 0, convert);
                    }
                    else
                    {
                        result = convert(result);
                    }

                    return result;
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("IsNullTop", [AnythingArg("object")],
                (context, args, func) =>
                {
                    // IsNullTop tests the whole argument once and never looks inside its array
                    // structure, unlike IsNull.
                    var target = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, target);
                }, (context, result) => EvaluationVisitor.IsNullValue(result.SafeGetPrimitiveObject()), FlagsType.IsConstantFoldable),
            OptimizedFunction("RemoveNulls", [AnythingArg("object")],
                (context, args, func) =>
                {
                    // The evaluated value is handed unchanged to the array null-coalescing
                    // operator with removal, which produces the result.
                    var target = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, target);
                }, (context, result) => EvaluationVisitor.ArrayBinaryOperators.NullCoalescingWithRemoval(result),
                FlagsType.IsConstantFoldable),
            Function("GetValueOfContext",
                [NotNullValueExpressionArg("contextObject"), NotNullValueExpressionArg("array")],
                (context, args) =>
                {
                    // The second argument must be a plain object array or a HierarchicalArray,
                    // whose inner array is used. The first element whose context object matches
                    // contextObject is taken, and it must itself be a HierarchicalArray, since the
                    // cast after the filter expects one.
                    var contextObject = context.EvaluateChildExpression(args.Parameters[0]);
                    var obj = context.EvaluateChildExpression(args.Parameters[1]);
                    if (obj is HierarchicalArray hierarchicalArray)
                        obj = hierarchicalArray.Array;
                    else if (obj is not object?[])
                        throw new CalculationException("GetValueOfContext() must have array as second parameter");
                    var matchingItems = ((object?[]) obj).Where(item =>
                    {
                        var contextOfItem = item.GetContextOfObject();
                        // A NullValue context only matches through reference equality. Items
                        // without a context (EmptyResult) never match, and every other context is
                        // compared with the invariant comparer, a result of 0 meaning a match.
                        return contextOfItem == NullValue ? contextOfItem == contextObject : contextOfItem != EmptyResult.Instance && Comparer.DefaultInvariant.Compare(contextOfItem, contextObject) == 0;
                    }).ToArray();
                    // When nothing matches, EmptyResult.Instance is returned instead of null, so
                    // the caller sees a removed result rather than a value.
                    if (!matchingItems.Any())
                        return EmptyResult.Instance;
                    return ((HierarchicalArray) matchingItems.First()!).Array;
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("GroupByValue", [ArrayArg("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // The result maps each distinct value to the owners that contain it. An item
                    // that is a HierarchicalArray contributes each inner value with its Root as
                    // owner, a plain array contributes each element with the array itself as
                    // owner, and a scalar is its own owner. With H(A, [x, y]) and H(B, [x]) the
                    // result is x → [A, B] and y → [A].
                    var array = Selvano.Utils.Calc.Functions.GetContextArray(obj);
                    if (array == null)
                        throw new CalculationException("GroupByValue() must have array as parameter");
                    var dictionary = new Dictionary<object, List<object>>();
                    foreach (var item in array)
                    {
                        var hierarchicalArray = item as HierarchicalArray;
                        var root = hierarchicalArray == null ? item : hierarchicalArray.Root;
                        var itemArray = hierarchicalArray != null ? hierarchicalArray.Array : item as object?[];
                        if (itemArray != null)
                        {
                            foreach (var innerItem in itemArray)
                            {
                                // Dictionary keys cannot be null, so null values are grouped under
                                // the NullValue marker instead.
                                var key = innerItem ?? NullValue;
                                if (!dictionary.TryGetValue(key, out var objList))
                                {
                                    objList = [];
                                    dictionary[key] = objList;
                                }
                                // An owner is added once per occurrence, so a value repeated
                                // inside one item lists that item's root twice.
                                objList.Add(root);
                            }
                        }
                        else
                        {
                            var key = item ?? NullValue;
                            if (!dictionary.TryGetValue(key, out var objList))
                            {
                                objList = [];
                                dictionary[key] = objList;
                            }
                            objList.Add(root);
                        }
                    }

                    // The dictionary of value → owners is turned into the language's hierarchical
                    // object form before being returned.
                    return dictionary.ConvertToHierarchicalObject();
                }, FlagsType.IsConstantFoldable),
            Function("GroupBy",
                [ArrayArg("array"), ExpressionsArg("groupByExpressions")],
                (context, args) => context.GroupBy(args), FlagsType.IsConstantFoldable),
            OptimizedFunction("GetContext", [HierarchicalArrayArg("hierarchicalArray")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => (obj as HierarchicalArray)?.Root),
            Function("GetAt", [IntegerArg("index"), HierarchicalArrayArg("object")],
                (context, args) =>
                {
                    // GetAt takes a zero-based index into a plain or hierarchical array, where a
                    // hierarchical array's context root is discarded. Any index outside
                    // 0..Length-1 raises CalculationIndexOutOfBoundsException, so GetAt(2, [a, b])
                    // throws and GetAt(1, [a, b]) gives b.
                    var index = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    var objectArray = context.EvaluateChildExpression(args.Parameters[1]);
                    if (objectArray is HierarchicalArray hierarchicalArray)
                        objectArray = hierarchicalArray.Array;
                    else if (objectArray is not object?[])
                        throw new CalculationException("GetAt() must have array as second parameter");
                    var array = (object?[]) objectArray;
                    if (index < 0 || index > array.Length - 1)
                        throw new CalculationIndexOutOfBoundsException();
                    return array[index];
                }, FlagsType.IsConstantFoldable),
            Function("GetAtReverse", [IntegerArg("indexFromEnd"), HierarchicalArrayArg("object")],
                (context, args) =>
                {
                    var index = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    var objectArray = context.EvaluateChildExpression(args.Parameters[1]);
                    if (objectArray is HierarchicalArray hierarchicalArray)
                        objectArray = hierarchicalArray.Array;
                    else if (objectArray is not object?[])
                        throw new CalculationException("GetAtReverse() must have array as second parameter");
                    var array = (object?[]) objectArray;
                    // The index counts from the end: for [a, b, c], 0 gives c and 2 gives a. An
                    // indexFromEnd of 3 maps to -1 and a negative one maps past the end, and both
                    // are rejected by the bounds check below.
                    index = array.Length - 1 - index;
                    if (index < 0 || index > array.Length - 1)
                        throw new CalculationIndexOutOfBoundsException();
                    return array[index];
                }, FlagsType.IsConstantFoldable),
            Function("Reverse", [ArrayArg("array")],
                (context, args) =>
                {
                    // A HierarchicalArray is reversed through its inner array, so the result is a
                    // plain array without the context root.
                    var array = context.EvaluateChildExpression(args.Parameters[0]);
                    if (array is HierarchicalArray hierarchicalArray)
                        array = hierarchicalArray.Array;
                    else if (array is not object?[])
                        throw new CalculationException("Reverse() must have array as parameter");
                    return ((object?[]) array).Reverse().ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("SliceMiddle", [IntegerArg("startIndex"), IntegerArg("endIndex"), IntegerArg("levelsUp"), ArrayArg("array")],
                (context, args) =>
                {
                    // SliceMiddle cuts elements out of each array found levelsUp levels up through
                    // ModifyArray. A negative start or end counts from that array's length: for 5
                    // items, start 1 and end -1 give indexes 1 to 3. An end at or before the start
                    // gives an empty array, because Take gets zero or less.
                    var start = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                    var end = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                    var levelsUp = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2]));
                    var all = context.EvaluateChildExpression(args.Parameters[3]);
                    return context.ModifyArray(all, levelsUp, item =>
                    {
                        var actualStart = start < 0 ? item.Count + start : start;
                        var actualEnd = end < 0 ? item.Count + end : end;
                        return item.Skip(actualStart).Take(actualEnd - actualStart).ToArray();
                    }, true);
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("RemoveLeaves", [HierarchicalArrayArg("hierarchicalObject")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) => context.ReplaceLeafValues(result, 1, item => RemoveLeafResult.Instance ), FlagsType.IsConstantFoldable),
            Function("Flatten", [ArrayArg("array"), BooleanArg("includeContextObjects", false)],
                (context, args) =>
                {
                    // includeContextObjects is false unless the second argument is given and true.
                    // FlattenRec gathers values into one list, and the list is returned as an
                    // array.
                    var all = context.EvaluateChildExpression(args.Parameters[0]);
                    var includeContextObjects = args.Parameters.Length > 1 && Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                    var result = new List<object?>();
                    context.FlattenRec(all, result, includeContextObjects);
                    return result.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("Repeat", [IntegerArg("length"), NotNullValueExpressionArg("value")],
                (context, args) =>
                {
                    // The value is evaluated once and the same object is placed count times, so
                    // every slot holds the very same instance. A negative count makes
                    // Enumerable.Repeat throw.
                    var count = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                    var result = context.EvaluateChildExpression(args.Parameters[1]);
                    return Enumerable.Repeat(result, count).ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("Coalesce", [NullLiteralArg("object"), NotNullValueExpressionArg("resultIfNull")],
                (context, args) =>
                {
                    // nullValue keeps the fallback once computed, so the second argument is
                    // evaluated lazily, only for the first null leaf, and reused afterwards. If
                    // the fallback itself is null, the cache stays empty and the fallback is
                    // evaluated again for the next null leaf.
                    object? nullValue = null;
                    var value = context.EvaluateChildExpression(args.Parameters[0]);
                    var result = context.ReplaceLeafValues(value, 0, item =>
                    {
                        item = item.SafeGetPrimitiveObject();
                        if (!EvaluationVisitor.IsNullValue(item)) return item;
                        var resultIfNull = nullValue ?? context.EvaluateChildExpression(args.Parameters[1]);
                        nullValue = resultIfNull;
                        return resultIfNull;
                    }, true, false);
                    return result;
                }, FlagsType.IsConstantFoldable),
            Function("IndexOfSubArray",
                [new FunctionDefinition.ParameterDefinition(defaultValue: NotSet, name: "subArray"), ArrayArg("array", false)],
                (context, args) =>
                {
                    // With one argument the source array is the chained context value, which must
                    // not be null. With two, it is the second argument, and in both cases it must
                    // unwrap to a plain object array.
                    if (args.Parameters.Length == 1 && context.Root == null)
                        throw new CalculationException("IndexOfSubArray() needs to be chained with another expression");
                    var sourceArray = (args.Parameters.Length == 1
                            ? context.Root
                            : context.EvaluateChildExpression(args.Parameters[1])).SafeGetPrimitiveObject() as
                        object?[];
                    if (sourceArray == null)
                        throw new CalculationException("IndexOfSubArray() requires an array parameter or context");
                    var subArray = context.EvaluateChildExpression(args.Parameters[0]);
                    // GetStartingIndexes gives every index of the source where the sub-array
                    // begins, and the sub-array argument is first turned into an array. No match
                    // gives EmptyResult.Instance instead of an empty array.
                    var indexes = GetStartingIndexes(sourceArray, Selvano.Utils.Calc.Functions.ConvertToArray(subArray)).Cast<object>().ToArray();
                    if (!indexes.Any())
                        return EmptyResult.Instance;
                    return indexes;

                }),
            Function("Array", [ExpressionArg("object", false, true)],
                (context, args) => args.Parameters.Select(item => context.EvaluateChildExpression(item)).ToArray(),
                FlagsType.IsConstantFoldable),
            Function("IndexOf",
                [ArrayArg("array"), NotNullValueExpressionArg("item"), IntegerArg("startFrom", false)],
                (context, args) =>
                {
                    // The search uses Array.IndexOf, so equality is object Equals, and a missing
                    // item gives -1. The start index defaults to 0, and the result is cast to long
                    // like the other integer results.
                    var array = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]));
                    var item = context.EvaluateChildExpression(args.Parameters[1]);
                    var startIndex = args.Parameters.Length == 2 ? 0 : Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2]));
                    return (long) Array.IndexOf(array, item, startIndex);
                }, FlagsType.IsConstantFoldable),
            Function("LastIndexOf",
                [ArrayArg("array"), NotNullValueExpressionArg("item"), IntegerArg("startFrom", false)],
                (context, args) =>
                {
                    var array = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]));
                    var item = context.EvaluateChildExpression(args.Parameters[1]);
                    // When not given, the start index is the last element, and Array.LastIndexOf
                    // searches backward from it. LastIndexOf([a, b, a], a) gives 2, and -1 means
                    // not found.
                    var startIndex = args.Parameters.Length == 2 ? array.Length - 1 : Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2]));
                    return (long) Array.LastIndexOf(array, item, startIndex);
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("First", [ArrayArg("array")],
                (context, args, func) =>
                {
                    var target = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, target);
                },
                (context, obj) =>
                {
                    // An empty array gives EmptyResult.Instance, not null, so a removed-result
                    // marker takes the place of a missing first element.
                    var array = Selvano.Utils.Calc.Functions.ConvertToArray(obj);
                    if (array.Length != 0)
                        return array.First();
                    return EmptyResult.Instance;
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("Last", [ArrayArg("array")],
                (context, args, func) =>
                {
                    var target = context.EvaluateChildExpression(args.Parameters[0]);
                    return func(context, target);
                },
                (context, obj) =>
                {
                    // Same as First but takes the final element, again with EmptyResult.Instance
                    // for an empty array.
                    var array = Selvano.Utils.Calc.Functions.ConvertToArray(obj);
                    if (array.Length != 0)
                        return array.Last();
                    return EmptyResult.Instance;
                }, FlagsType.IsConstantFoldable),
            Function("ParseDateTime", [StringArg("inputString"), StringArg("format")],
                (context, args) =>
                {
                    // The text must match the format exactly, read with the invariant culture, and
                    // a mismatch throws FormatException.
                    var inputString = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    var format = context.EvaluateChildExpression(args.Parameters[1]).ToString();
                    try
                    {
                        return DateTime.ParseExact(inputString!, format!, CultureInfo.InvariantCulture);
                    }
                    catch (FormatException ex)
                    {
                        // When the parser's message contains an empty quoted value, the message is
                        // rebuilt with the actual input between the quotes. Any other format error
                        // is rethrown unchanged.
                        if (ex.Message.Contains("''"))
                            throw new FormatException(ex.Message.Replace("''", "'" + inputString + "'"));
                        throw;
                    }
                }, FlagsType.IsConstantFoldable),
            Function("DateTime",
            [
                IntegerArg("year"), IntegerArg("month", false), IntegerArg("day", false), IntegerArg("hour", false),
                IntegerArg("minute", false), IntegerArg("second", false), IntegerArg("millisecond", false)
            ], (context, args) =>
            {
                // Only the year is required. Month and day default to 1 and the time parts to 0,
                // and the DateTime constructor throws for values outside their ranges, such as
                // month 13.
                var year = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                var month = args.Parameters.Length > 1 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1])) : 1;
                var day = args.Parameters.Length > 2 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[2])) : 1;
                var hour = args.Parameters.Length > 3 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[3])) : 0;
                var minute = args.Parameters.Length > 4 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[4])) : 0;
                var second = args.Parameters.Length > 5 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[5])) : 0;
                var millisecond = args.Parameters.Length > 6 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[6])) : 0;
                return new DateTime(year, month, day, hour, minute, second, millisecond);
            }, FlagsType.IsConstantFoldable),
            OptimizedFunction("DateTimeFromTicks", [Int64Arg("ticks")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => new DateTime(Convert.ToInt64(obj), DateTimeKind.Utc).ToLocalTime(), FlagsType.IsConstantFoldable),
            Function("TimeSpan",
            [
                IntegerArg("days", false), IntegerArg("hours", false), Int64Arg("minutes", false), Int64Arg("seconds", false),
                Int64Arg("milliseconds", false)
            ], (context, args) =>
            {
                // Missing parts count as 0. Days and hours are read as int, and minutes, seconds
                // and milliseconds as long.
                var days = args.Parameters.Length != 0 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0])) : 0;
                var hours = args.Parameters.Length > 1 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1])) : 0;
                var minutes = args.Parameters.Length > 2 ? Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[2])) : 0L;
                var seconds = args.Parameters.Length > 3 ? Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[3])) : 0L;
                var milliseconds = args.Parameters.Length > 4 ? Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[4])) : 0L;
                // Everything is combined into total milliseconds and then into ticks, 10,000 per
                // millisecond, inside checked arithmetic, so a total too large for a long throws
                // OverflowException. For example, 1 day and 2 hours is 93,600 seconds, which is
                // 936,000,000,000 ticks.
                return new TimeSpan(checked(((days * 3600L * 24L + hours * 3600L + minutes * 60L + seconds) * 1000L + milliseconds) * 10000L));
            }, FlagsType.IsConstantFoldable),
            OptimizedFunction("TimeSpanFromTicks", [Int64Arg("ticks")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => TimeSpan.FromTicks(Convert.ToInt64(obj)), FlagsType.IsConstantFoldable),
            Function("TimeRange",
                [AnythingArg("start"), AnythingArg("end"), AnythingArg("interval")],
                (context, args) =>
                {
                    // The interval may be a TimeSpan or a number of seconds. The number is
                    // converted with Convert.ToInt32, which rounds, so 0.4 becomes 0 and is then
                    // refused.
                    var startTime = Convert.ToDateTime(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    var endTime = Convert.ToDateTime(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                    var intervalValue = context.EvaluateChildExpression(args.Parameters[2]);
                    TimeSpan step;
                    if (!(intervalValue is TimeSpan interval))
                        step = new TimeSpan(0, 0, 0, Convert.ToInt32(intervalValue));
                    else
                        step = interval;
                    // A step of zero or less would keep the loop below from ever reaching the end
                    // time, so it is rejected before the loop starts.
                    if (step <= TimeSpan.Zero)
                        throw new CalculationException("Parameter 'interval' must be positive");
                    var times = new List<object?>();
                    // The end is inclusive: from 00:00 to 00:10 with 300 seconds the result is
                    // 00:00, 00:05 and 00:10.
                    for (var time = startTime; time <= endTime; time += step)
                        times.Add(time);
                    return times.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("NumberRange",
                [AnythingArg("start"), AnythingArg("end"), AnythingArg("interval", false)],
                (context, args) =>
                {
                    // All values are doubles, and the interval defaults to 1.0. A zero interval is
                    // refused, because neither loop could end.
                    var startValue = Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    var endValue = Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                    var interval = args.Parameters.Length > 2
                        ? Convert.ToDouble(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture)
                        : 1.0;
                    if (interval == 0.0)
                        throw new CalculationException("Parameter 'interval' cannot be 0");
                    var numbers = new List<object?>();
                    // The sign of the interval chooses the direction, and the end is inclusive
                    // either way. NumberRange(1, 3) gives [1.0, 2.0, 3.0], NumberRange(3, 1, -1)
                    // gives [3.0, 2.0, 1.0], and NumberRange(1, 3, -1) gives an empty array.
                    if (interval > 0.0)
                    {
                        for (var number = startValue; number <= endValue; number += interval)
                            numbers.Add(number);
                    }
                    else
                    {
                        for (var number = startValue; number >= endValue; number += interval)
                            numbers.Add(number);
                    }

                    return numbers.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("StringJoin", [StringArg("separator"), ArrayWithAnyObjectArg("array")],
                (context, args) =>
                {
                    // Each level-1 leaf is joined into one string, so nested arrays give one
                    // string per group. Items are converted with the invariant culture, and a null
                    // item becomes an empty string through Convert.ToString.
                    var separator = context.EvaluateChildExpression(args.Parameters[0]);
                    var array = context.EvaluateChildExpression(args.Parameters[1]);
                    return context.ReplaceLeafValues(array, 1, leaf => string.Join(separator.ToString(),
                        Selvano.Utils.Calc.Functions.ConvertToArray(leaf, false).Select(item =>
                            Convert.ToString(item, CultureInfo.InvariantCulture))));
                }, FlagsType.IsConstantFoldable),
            Function("Variable", [new FunctionDefinition.ParameterDefinition(isNotNullValueExpression: true, name: "name")],
                (context, args) =>
                {
                    // If the argument is a bare identifier, its name is looked up directly,
                    // without evaluating it as an expression. Otherwise the argument is evaluated
                    // to a name. Names are lower-cased before either lookup, and an unknown
                    // variable gives EmptyResult.Instance.
                    if ((object) args.Parameters[0] is Identifier identifier && context.GetVariable(identifier.Name.ToLower(), out var value))
                        return value;
                    var variableName = context.EvaluateChildExpression(args.Parameters[0])?.ToString()?.ToLower();
                    if (!context.GetVariable(variableName!, out var variableValue))
                        return EmptyResult.Instance;
                    return variableValue;
                }),
            OptimizedFunction("Distinct", [ArrayOfBooleansStringsNumbersAndDates("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) => context.ModifyArray(result, 1, item => item.Distinct().ToArray(), true), FlagsType.IsConstantFoldable),
            Function("OrderBy", [AnyArray("array"), NotNullValueExpressionArg("orderExpression")],
                (context, args) =>
                {
                    // The order expression is evaluated once per element with that element as its
                    // context, so it can refer to the element's own properties. The sort runs on
                    // each level-1 array through ModifyArray.
                    var all = context.EvaluateChildExpression(args.Parameters[0]);
                    return context.ModifyArray(all, 1, item => item
                        .OrderBy(item2 => context.EvaluateChildExpression(args.Parameters[1], item2, false))
                        .ToArray(), false);
                }, FlagsType.IsConstantFoldable),
            Function("OrderByDescending", [AnyArray("array"), NotNullValueExpressionArg("orderExpression")],
                (context, args) =>
                {
                    // Same as OrderBy, sorting each level-1 array by the evaluated key from
                    // largest to smallest.
                    var all = context.EvaluateChildExpression(args.Parameters[0]);
                    return context.ModifyArray(all, 1, item => item
                        .OrderByDescending(item2 => context.EvaluateChildExpression(args.Parameters[1], item2, false))
                        .ToArray(), false);
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("OrderByValue", [AnyArray("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) => context.ModifyArray(result, 1, item => item.OrderBy(item2 => item2).ToArray(), false),
                FlagsType.IsConstantFoldable),
            OptimizedFunction("OrderByValueDescending", [AnyArray("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) => context.ModifyArray(result, 1, item => item.OrderByDescending(item2 => item2).ToArray(), false),
                FlagsType.IsConstantFoldable),
            OptimizedFunction("Include", [StringArg("fileName")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // File access is refused only when the root context forbids it and context
                    // initialization has completed, so an Include during initialization works even
                    // without file system access. The file text is evaluated as an expression in
                    // this context, with no parameter dictionary.
                    if (!context.RootContext.IsAllowedToAccessFileSystem && IsContextInitializationCompleted)
                        throw new FilesystemAccessException();
                    var path = Convert.ToString(obj, CultureInfo.InvariantCulture);
                    if (path == null) return null;
                    var text = File.ReadAllText(path);
                    return context.EvaluateExpression(text, (IDictionary<string, object?>?) null);
                }, FlagsType.IsPotentiallyLongRunning),
            Function("WriteFile", [StringArg("fileName"), StringArg("content"), BooleanArg("append", false)],
                (context, args) =>
                {
                    // Unlike Include, this check does not depend on initialization, so writing is
                    // refused whenever the root context forbids file access. The result is the
                    // number of characters written.
                    if (!context.RootContext.IsAllowedToAccessFileSystem)
                        throw new FilesystemAccessException();
                    var fileName = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    var content = context.EvaluateChildExpression(args.Parameters[1]).ToString();
                    var append = args.Parameters.Length > 2 && Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture);
                    if (append)
                        File.AppendAllText(fileName!, content);
                    else
                        File.WriteAllText(fileName!, content);
                    return content!.Length;
                }, FlagsType.IsPotentiallyLongRunning),
            Function("ToString",
                [AnythingArg("object"), new FunctionDefinition.ParameterDefinition("format", false) { StringValueType = StringValueType.NumberFormat, IsDotNetFormat = true }],
                (context, args) =>
                {
                    // With no format, the pretty string form is returned. With a format, DateTime
                    // and TimeSpan values are formatted directly, and other values are converted
                    // to text and tried as a number, then a date, then a time span, each formatted
                    // with the invariant culture. ToString(3.14159, "F2") gives "3.14".
                    var obj = context.EvaluateChildExpression(args.Parameters[0]);
                    if (args.Parameters.Length == 1)
                        return obj.ToPrettyString();
                    var format = context.EvaluateChildExpression(args.Parameters[1]).ToString()!;
                    if (obj is DateTime or TimeSpan)
                        return ((IFormattable) obj).ToString(format, CultureInfo.InvariantCulture);
                    // double.TryParse here uses the current culture, so whether the text counts as
                    // a number can depend on the machine's settings. Text matching none of the
                    // three parses falls back to the pretty string.
                    if (double.TryParse(obj.ToString(), out var number))
                        return number.ToString(format, CultureInfo.InvariantCulture);
                    if (DateTime.TryParse(obj.ToString(), out var dateTime))
                        return dateTime.ToString(format, CultureInfo.InvariantCulture);
                    if (TimeSpan.TryParse(obj.ToString(), out var timeSpan))
                        return timeSpan.ToString(format, CultureInfo.InvariantCulture);
                    return obj.ToPrettyString();
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("ToInteger", [NumberArg("object")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Convert.ToInt64(obj, CultureInfo.InvariantCulture), FlagsType.IsConstantFoldable),
            OptimizedFunction("ToFloat", [NumberArg("object")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Convert.ToDouble(obj, CultureInfo.InvariantCulture), FlagsType.IsConstantFoldable),
            OptimizedFunction("LoadTextFile", [StringArg("fileName")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // A null path gives null before the permission check is made. Any other path
                    // needs file system access on the root context, and the whole file is returned
                    // as one string.
                    if (Convert.ToString(obj, CultureInfo.InvariantCulture) is not { } path)
                        return null;
                    if (!context.RootContext.IsAllowedToAccessFileSystem)
                        throw new FilesystemAccessException();
                    return File.ReadAllText(path);
                }, FlagsType.IsPotentiallyLongRunning),
            Function("ReplaceLeafValues", [
                    ExpressionArg("object"),
                    StringArg("variableName"),
                    NotNullValueExpressionArg("expression")
                    , IntegerArg("level"),
                ],
                (context, args) =>
                {
                    // The level defaults to 1 when not given. The variable name is evaluated once,
                    // and one child context is created and reused for all the leaves.
                    var root = context.EvaluateChildExpression(args.Parameters[0]);
                    var leafLevel = args.Parameters.Length > 3 ? Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[3])) : 1;
                    var varName = context.EvaluateChildExpression(args.Parameters[1]);
                    var childContext = context.CreateChildContext();
                    return context.ReplaceLeafValues(root, leafLevel,
                        leaf =>
                        {
                            // Before each leaf is evaluated, the variable is set on the child
                            // context rather than on the caller's context. The expression then
                            // reads the current leaf through that name, and its result replaces
                            // the leaf.
                            childContext.CreateVariable(varName.ToString()!, leaf, false);
                            return childContext.EvaluateChildExpression(args.Parameters[2]);
                        }, true, false);
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("LoadPlugin", [StringArg("fileName")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // A plugin may be loaded only from the top context, and only before context
                    // initialization completes. Each of these rules has its own calculation error.
                    if (context != _topContext)
                        throw new CalculationException("LoadPlugin() function can be called only from the top context");
                    if (IsContextInitializationCompleted)
                        throw new CalculationException("Context modifications are disabled for the top context");
                    var path = Convert.ToString(obj, CultureInfo.InvariantCulture);
                    // The plugin type name comes from the file name, so a file named Foo.dll must
                    // hold a type Foo.PluginRoot. Bootstrap receives this context, and a
                    // notification is logged before and after loading.
                    var pluginTypeName = Path.GetFileNameWithoutExtension(path) + ".PluginRoot";
                    ProgressHelper.AddMessage("Starting to load expression language plugin from file: " + path, ErrorCode.Notification,
                        nameof(RegisterToFunctionLibrary));
                    Selvano.Utils.Functions.LoadDllObject<IPluginRoot>(path!, pluginTypeName).Bootstrap(context);
                    ProgressHelper.AddMessage("Load expression language plugin from file: " + path, ErrorCode.Notification,
                        nameof(RegisterToFunctionLibrary));
                    return EmptyResult.Instance;
                }, FlagsType.IsPotentiallyLongRunning),
            Function("ToDictionary", [ExpressionArg("object", false), BooleanArg("convertArrayOfLength1ToScalar", false)],
                (context, args) =>
                {
                    // The flag is true when not given, so with a single argument one-element
                    // arrays become scalars.
                    var convertArrayOfLength1ToScalar = args.Parameters.Length <= 1 ||
                                                        Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[1]),
                                                            CultureInfo.InvariantCulture);
                    // With no arguments an empty ConcurrentDictionary is returned. Otherwise the
                    // evaluated value is converted by ConvertToObjectDictionary.
                    return args.Parameters.Length == 0
                        ? new ConcurrentDictionary<object, object>()
                        : Selvano.Utils.Calc.Functions.ConvertToObjectDictionary(context.EvaluateChildExpression(args.Parameters[0]),
                            convertArrayOfLength1ToScalar, false);
                }, FlagsType.IsConstantFoldable),
            Function("Shuffle", [ArrayArg("array"), IntegerArg("randomSeed", false)],
                (context, args) =>
                {
                    // With a seed the shuffle can be repeated exactly, since a new Random is
                    // created from it. Without one, the process-wide Random.Shared is used.
                    var all = context.EvaluateChildExpression(args.Parameters[0]);
                    var rnd = Random.Shared;
                    if (args.Parameters.Length > 1)
                        rnd = new Random(Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1])));
                    // Arrays also implement ICollection<object?>, so a plain array argument is
                    // copied here and the in-place shuffle below never touches the caller's array.
                    if (all is ICollection<object?> objs)
                        all = objs.ToArray();
                    return context.ModifyArray(all, 1, item =>
                    {
                        var contextArray = Selvano.Utils.Calc.Functions.GetContextArray(item);
                        if (contextArray == null)
                            throw new CalculationException("The first argument of Shuffle must be an array");
                        // PartialShuffle is given the full length, so every position of each
                        // level-1 array takes part. A leaf that GetContextArray cannot treat as an
                        // array raises a calculation error.
                        Selvano.Utils.Functions.PartialShuffle(contextArray, contextArray.Length, rnd);
                        return contextArray;
                    }, true);
                }),
            Function("KMeans", [
                    ArrayArg("matrix"), IntegerArg("k"),
                    AnythingArg("distanceFunction", false), ExpressionArg("parameters", false)
                ],
                (context, args) =>
                {
                    // KMeans and BalancedKMeans share GenericKMeans. The balanced variant only
                    // passes true as the extra argument, and the result comes back through the out
                    // parameter.
                    context.GenericKMeans(args, out var result);
                    return result;
                }, FlagsType.IsConstantFoldable | FlagsType.IsPotentiallyLongRunning), Function("BalancedKMeans", [
                    ArrayArg("matrix"), IntegerArg("k"),
                    AnythingArg("distanceFunction", false), ExpressionArg("parameters", false)
                ],
                (context, args) =>
                {
                    context.GenericKMeans(args, out var result, true);
                    return result;
                }, FlagsType.IsConstantFoldable | FlagsType.IsPotentiallyLongRunning), Function("KModes", [
                    ArrayArg("matrix"), IntegerArg("k"),
                    AnythingArg("distanceFunction", false), ExpressionArg("parameters", false)
                ],
                (context, args) =>
                {
                    // The matrix, k and the optional distance function are evaluated with the
                    // invariant culture. The distance function is resolved by GetDistanceFunction.
                    var matrix = context.EvaluateChildExpression(args.Parameters[0], CultureInfo.InvariantCulture);
                    var k = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1], CultureInfo.InvariantCulture));
                    var distanceFunction = args.Parameters.Length > 2
                        ? context.EvaluateChildExpression(args.Parameters[2], CultureInfo.InvariantCulture)
                        : null;
                    var distanceObj = Selvano.Utils.Calc.Functions.GetDistanceFunction(distanceFunction);
                    // The resolved distance object is passed on only if it is an IDistance<int[]>.
                    // Any other kind reaches ClusterKModes as null.
                    return context.ClusterKModes(matrix, k, distanceObj as IDistance<int[]>);
                }, FlagsType.IsConstantFoldable | FlagsType.IsPotentiallyLongRunning), OptimizedFunction("Codify", [ArrayArg("matrix")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // Nulls in the matrix are replaced with the NullValue marker before the table
                    // is filled. One untyped DataTable column is created per element of the first
                    // row, so the first row sets the column count for all rows.
                    var array = Selvano.Utils.Calc.Functions.GetAsMatrix(obj, o => o ?? NullValue);
                    var dataTable = new DataTable();
                    var length = array[0].Length;
                    for (var index = 0; index < length; ++index)
                        dataTable.Columns.Add();
                    array.Each(row => dataTable.Rows.Add(row));
                    // Accord's Codification learns a value-to-integer mapping per column from the
                    // table and applies it, so each category is replaced by its code. The coded
                    // table is returned as rows of objects.
                    return new Codification(dataTable).Apply(dataTable).ToJagged().Select(row => row.Cast<object>().ToArray()).ToArray();
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("OneHot", [ArrayArg("matrix")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // An empty matrix gives an empty array. Otherwise each column is one-hot
                    // encoded on its own with Jagged.OneHot, and the blocks are joined side by
                    // side, so the output width is the sum of the columns' encoded widths.
                    var matrix = Selvano.Utils.Calc.Functions.GetAsMatrix<int>(obj, Convert.ToInt32);
                    if (matrix.Length == 0)
                        return Array.Empty<object?>();
                    return Matrix.Concatenate(matrix[0].Select((col, i) =>
                        Jagged.OneHot(matrix.Select(row => row[i]).ToArray())).ToArray()).Select(row => row.Cast<object>().ToArray()).ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("Zip", [ArrayArg("arrays", isRepeating: true)],
                (context, args) =>
                {
                    // Each argument is evaluated and turned into an array without automatic
                    // wrapping. The first array's length is the length every other array must
                    // have.
                    var array = args.Parameters.Select(p => context.EvaluateChildExpression(p, CultureInfo.InvariantCulture))
                        .ToArray().Select(p => Selvano.Utils.Calc.Functions.ConvertToArray(p, false)).ToArray();
                    var len = array[0].Length;
                    array.Each(a =>
                    {
                        if (a.Length != len)
                            throw new CalculationException("All the arrays must be of the same length when using zip -function");
                    });
                    // Row i gathers the i-th element of every array, so Zip([1, 2], [a, b]) gives
                    // [[1, a], [2, b]].
                    var contextY = new List<object?[]>(len);
                    for (var index = 0; index < len; ++index)
                        contextY.Add(array.Select(a => a[index]).ToArray());
                    return contextY.ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("ArgMax", [ArrayArg("array"), NotNullValueExpressionArg("valueExpression")],
                (context, args) => ArgMinMax(context, args, true), FlagsType.IsConstantFoldable),
            Function("ArgMin", [ArrayArg("array"), NotNullValueExpressionArg("valueExpression")],
                (context, args) => ArgMinMax(context, args, false), FlagsType.IsConstantFoldable),
            Function("OrderByTop", [AnyArray("array"), NotNullValueExpressionArg("orderExpression")],
                (context, args) =>
                {
                    // Unlike OrderBy, this sorts only the top-level array and does not go through
                    // ModifyArray, and a single object is turned into an array first. The order
                    // expression is evaluated with each element as its context.
                    var array = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), convertObjectToArrayAutomatically: true);
                    return array.OrderBy(item => context.EvaluateChildExpression(args.Parameters[1], item)).ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("Percentile", [AnyArray("object"), AnyArray("percentiles"), AnythingArg("defaultValue", false)],
                (context, args) =>
                {
                    // The data and the requested percentiles are both evaluated here. The default,
                    // used for empty data, is null unless a third argument gives one.
                    var all = context.EvaluateChildExpression(args.Parameters[0]);
                    var percentiles = context.EvaluateChildExpression(args.Parameters[1]);
                    var emptyValue = args.Parameters.Length > 2 ? context.EvaluateChildExpression(args.Parameters[2]) : null;
                    return Percentile(context, all, percentiles, emptyValue);
                }, FlagsType.IsConstantFoldable),
            Function("ToJson", [AnyArray("object"), ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    // A JSON converter is added only when a parameters object is given. Its
                    // StringifyValues option defaults to false.
                    var jsonConverterList = new List<SimpleDataTable.JsonConverter>();
                    if (args.Parameters.Length > 1)
                    {
                        var stringObject = Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]));
                        var parameterValueAsBool = stringObject.GetParameterValueAsBool("StringifyValues", false);
                        jsonConverterList.Add(new SimpleDataTable.JsonConverter(true, parameterValueAsBool));
                    }

                    var all = context.EvaluateChildExpression(args.Parameters[0]);
                    var none = Formatting.None;
                    var indented = false;
                    var nullValuesToEmptyStrings = false;
                    var converters = jsonConverterList.ToArray();
                    // The JSON is written unformatted and unindented, with nulls kept as nulls
                    // rather than turned into empty strings.
                    return Selvano.Utils.Calc.Functions.ToJson(all, none, indented, nullValuesToEmptyStrings, converters);
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("ParseJson", [StringArg("jsonString")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => DeserializeJsonValue(context, obj), FlagsType.IsConstantFoldable),
            OptimizedFunction("ToYaml", [ExpressionArg("object")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) => Selvano.Utils.Calc.Functions.ToYaml(obj), FlagsType.IsConstantFoldable),
            OptimizedFunction("ParseYaml", [StringArg("yamlString")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // A null input gives null. Otherwise the YAML is read into a plain object
                    // graph, with keys mapped through the underscored naming convention, and a new
                    // deserializer is built on every call.
                    if (Convert.ToString(obj, CultureInfo.InvariantCulture) is not { } input)
                        return null;
                    return new DeserializerBuilder()
                        .WithNamingConvention(UnderscoredNamingConvention.Instance).Build().Deserialize<object>(input);
                }, FlagsType.IsConstantFoldable),
            Function("ToSqlExpression", [SqlStringArg("sqlExpression")],
                (context, args) =>
                {
                    // There are three ways in. If the argument is already a parsed SQL expression
                    // node it is used without evaluation; if its value is a SqlExpression that is
                    // used; otherwise the value's text is parsed as SQL.
                    var parameter = args.Parameters[0];
                    if (parameter is not SqlExpression sql)
                    {
                        var value = context.EvaluateChildExpression(parameter);
                        sql = value as SqlExpression;
                        if (sql == null)
                        {
                            var source = Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim();
                            // Text not already in the #sql{...} form is wrapped in it before
                            // parsing, so "SELECT 1" becomes "#sql{SELECT 1}". Text that still
                            // does not parse to a SqlExpression raises a calculation error showing
                            // the source.
                            if (!source.StartsWith("#sql{") || !source.EndsWith("}"))
                                source = "#sql{" + source + "}";
                            sql = context.CreateExpression(source).ParsedExpression?.Root as SqlExpression;
                            if (sql == null)
                                throw new CalculationException("Unable to convert string to SqlExpression: " + source);
                        }
                    }

                    // Whichever way it was obtained, the SQL expression is instantiated against
                    // the current context before being returned.
                    return SqlExpressionInstantiationVisitor.Instantiate(context, sql);
                }),
            OptimizedFunction("WriteLog", [StringArg("message")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // The message is sent both to the progress messages and to the script log at
                    // information level. The input is returned unchanged, so WriteLog can be
                    // inserted into a chain.
                    var message = obj.ToPrettyString();
                    ProgressHelper.AddMessage(message!, ErrorCode.Information, nameof(RegisterToFunctionLibrary));
                    context.WriteScriptLog(message!, ErrorCode.Information);
                    return obj;
                }, FlagsType.IsPotentiallyLongRunning),
            Function("Agglomerative",
            [
                ArrayArg("matrix"), IntegerArg("k"), AnythingArg("distanceFunction", false),
                AnythingArg("initialClusterCenters", false),
                ExpressionArg("parameters", false)
            ], (context, args) =>
            {
                // The matrix, k, distance function, initial centers and parameters are all read by
                // the Agglomerative helper. The clustering result comes back through the out
                // parameter.
                context.Agglomerative(args, out var result);
                return result;
            }, FlagsType.IsConstantFoldable | FlagsType.IsPotentiallyLongRunning),
            Function("MlModel", [StringArg("modelType"), ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    // The parameters are turned into a string dictionary, which stays empty when
                    // not given, and the model object is created with the model type name.
                    string modelType = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture)!;
                    Dictionary<string, string> dictionary = new();
                    if (args.Parameters.Length > 1)
                        dictionary = Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[1]));
                    return new MLModel(modelType, dictionary);
                }),
            Function("AsParallel", [ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    // The ParallelTaskSize option defaults to 1 and is set on the shared Visitor,
                    // so it still applies after this call returns. Root is returned, so AsParallel
                    // passes the chained value through unchanged.
                    Dictionary<string, string> dictionary = new();
                    if (args.Parameters.Length > 0)
                        dictionary = Selvano.Utils.Calc.Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[0]));
                    var size = dictionary.GetParameterValue("ParallelTaskSize", 1);
                    context.Visitor.ParallelTaskSize = size;
                    return context.Root;
                }),
            new OptimizedBuiltInFunction(typeof(BaseContext), "Transpose", [ArrayArg("matrix")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, obj) =>
                {
                    // Rows become columns, with the first row's length setting the number of
                    // output rows: [[1, 2, 3], [4, 5, 6]] gives [[1, 4], [2, 5], [3, 6]]. An empty
                    // matrix is returned as is.
                    var matrix = Selvano.Utils.Calc.Functions.GetAsMatrix(obj, false);
                    if (matrix.Length == 0)
                        return matrix;
                    return matrix[0].Select((item, index) => matrix.Select(row => row[index]).ToArray()).ToArray();
                }, FlagsType.IsConstantFoldable),
            Function("CreateSparkConnection", [ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    // The connection parameters and timeout are taken from the optional parameters
                    // argument. Only the data source type value differs between the first three
                    // connection functions.
                    var parametersForConnectionCreation = context.GetParametersForConnectionCreation(args, out var connectionTimeout);
                    return context.CreateConnectionForDataSource(DataSourceTypeType.Spark, parametersForConnectionCreation, connectionTimeout);
                }),
            Function("CreateSnowflakeConnection", [ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    var parametersForConnectionCreation = context.GetParametersForConnectionCreation(args, out var connectionTimeout);
                    // Same as the previous connection function, with another data source type
                    // value passed on.
                    return context.CreateConnectionForDataSource(DataSourceTypeType.Snowflake, parametersForConnectionCreation,
                        connectionTimeout);
                }),
            Function("CreateRedshiftConnection", [ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    var parametersForConnectionCreation = context.GetParametersForConnectionCreation(args, out var connectionTimeout);
                    // Same as the previous connection function, with another data source type
                    // value passed on.
                    return context.CreateConnectionForDataSource(DataSourceTypeType.Redshift, parametersForConnectionCreation, connectionTimeout);
                }),
            Function("CreateMeaConnection", [ExpressionArg("parameters", false)],
                (context, args) =>
                {
                    // If a ConnectionStringKey parameter is given, the connection is built with
                    // it. Without it, a configured default connection string is required, and when
                    // none is configured a calculation error names the missing parameter.
                    var parametersForConnectionCreation = context.GetParametersForConnectionCreation(args, out var connectionTimeout);
                    return parametersForConnectionCreation.TryGetValue("ConnectionStringKey", out var value)
                        ? new MeaConnection(connectionTimeout, value)
                        : string.IsNullOrWhiteSpace(context.GetDefaultMeaConnectionString())
                            ? throw new CalculationException(
                                "Required parameter for CreateMeaConnection was not given: ConnectionStringKey; default MeaConnectionString is not configured")
                            : new MeaConnection(connectionTimeout);
                }),
            Function("ToDataFrame", [ArrayArg("matrix"), ExpressionArg("columns", false)],
                (context, args) =>
                {
                    // An existing SimpleDataTable is copied, and the copy is returned, so changes
                    // to the result do not reach the input table.
                    var all = context.EvaluateChildExpression(args.Parameters[0]);
                    if (all is SimpleDataTable dataTable)
                        return new SimpleDataTable(dataTable, true);
                    var matrix = Selvano.Utils.Calc.Functions.GetAsMatrix(all, true);
                    ColumnDataTypeConfiguration?[]? columnDataTypes = null;
                    List<string>? primaryKeyColumns = null;
                    int length;
                    string[] columns;
                    // With only the data, columns are named "0", "1", … after the first row's
                    // width, and no types or key columns are set.
                    if (args.Parameters.Length == 1)
                    {
                        length = matrix.Length != 0 ? matrix[0].Length : 0;
                        columns = Enumerable.Range(0, length).Select(index => index.ToString()).ToArray();
                    }
                    else
                    {
                        var columnDefinitions = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[1]), convertObjectToArrayAutomatically: true);
                        length = matrix.Length != 0 ? matrix[0].Length : 0;
                        // The number of column definitions must match the data width. This check
                        // is skipped for an empty matrix, so an empty frame can be built from any
                        // column list.
                        if (matrix.Length != 0 && columnDefinitions.Length != length)
                            throw new CalculationException(
                                $"ToDataFrame: Number of columns in data ({length}) and number of columns labels given ({columnDefinitions.Length}) must match");
                        columns = new string[columnDefinitions.Length];
                        columnDataTypes = new ColumnDataTypeConfiguration[columnDefinitions.Length];
                        primaryKeyColumns = new List<string>();
                        for (var index = 0; index < columnDefinitions.Length; ++index)
                        {
                            var columnDefinition = columnDefinitions[index];
                            // A definition given as a dictionary or an object list can carry a
                            // name, a datatype and a primarykey flag. Plain strings take the other
                            // branch, because a string is an IEnumerable of char and not of
                            // object.
                            if (columnDefinition is IDictionary or IEnumerable<object>)
                            {
                                var dictionary = Selvano.Utils.Calc.Functions.ConvertToStringObjectDictionary(columnDefinition, true);
                                columns[index] = Convert.ToString(dictionary["name"], CultureInfo.InvariantCulture)!;
                                dictionary.TryGetValue("datatype", out var dataType);
                                // The datatype is read as a ColumnDataType name, ignoring case,
                                // and an unknown name makes Enum.Parse throw. A definition without
                                // a datatype leaves that column untyped.
                                columnDataTypes[index] = dataType == null
                                    ? null
                                    : new ColumnDataTypeConfiguration(
                                        (ColumnDataType?) Enum.Parse(typeof(ColumnDataType),
                                            Convert.ToString(dataType, CultureInfo.InvariantCulture) ?? string.Empty, true));
                                if (dictionary.TryGetValue("primarykey", out var isPrimaryKey) && Convert.ToBoolean(isPrimaryKey, CultureInfo.InvariantCulture))
                                    primaryKeyColumns.Add(columns[index]);
                            }
                            else
                            {
                                columns[index] = Convert.ToString(columnDefinition, CultureInfo.InvariantCulture)!;
                                columnDataTypes[index] = null;
                            }
                        }
                    }

                    // PrimaryKey stays null when no column definitions were given, and is an empty
                    // list when definitions exist but none is marked as a key.
                    return new SimpleDataTable(matrix, columns, columnDataTypes: columnDataTypes)
                        {PrimaryKey = primaryKeyColumns};
                }, FlagsType.IsConstantFoldable),
            Function("ToDataFlow", [ExpressionArg("dataFrame", false)],
                (context, args) =>
                {
                    // With no argument an empty DataFlow is returned. A given argument must
                    // evaluate to an IDataFrame, or a calculation error is raised.
                    if (args.Parameters.Length == 0)
                        return new DataFlow();

                    var item = context.EvaluateChildExpression(args.Parameters[0]) as IDataFrame;

                    if (item is null)
                    {
                        throw new CalculationException("If given, the first parameter of ToDataFlow must be IDataFrame object");
                    }

                    return new DataFlow(item);
                }),
            Function("ForEach",
                [ArrayArg("array"), FunctionDefinitionArg("function")],
                (context, args) =>
                {
                    // This ForEach overload takes a function value instead of a variable name and
                    // body. The function must have exactly one parameter, and each array element
                    // is passed to it through IterateAndEvaluate.
                    var array = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), false);
                    if (context.EvaluateChildExpression(args.Parameters[1]) is not FunctionDefinition func || (func.Parameters?.Count ?? 0) != 1)
                    {
                        throw new CalculationException("ForEach: Second parameter must be a function taking one parameter");
                    }

                    return func.IterateAndEvaluate(context, array);
                }, FlagsType.IsConstantFoldable),
            Function("JoinWith",
                [
                    NotNullValueExpressionArg("otherArray"), NotNullValueExpressionArg("keyFunctions"),
                    new FunctionDefinition.ParameterDefinition(
                        additionalAvailableTypes: FunctionArgument.String, defaultValue: NotSet,
                        stringValueType: StringValueType.JoinType,
                        name: "joinType")
                ],
                (context, args) =>
                {
                    // The left side of the join is the chained context value, and the right side
                    // is the first argument. Both are turned into arrays without automatic
                    // wrapping.
                    var otherArray = context.EvaluateChildExpression(args.Parameters[0]);
                    var array = Selvano.Utils.Calc.Functions.ConvertToArray(context.Root, false);
                    var rightArray = Selvano.Utils.Calc.Functions.ConvertToArray(otherArray, false);

                    // The join type defaults to Inner when it is not given or its text does not
                    // parse as a JoinType name, ignoring case.
                    if (args.Parameters.Length <= 2
                        || Enum.TryParse(Convert.ToString(context.EvaluateChildExpression(args.Parameters[2]), CultureInfo.InvariantCulture),
                            true, out JoinType joinType) is false)
                    {
                        joinType = JoinType.Inner;
                    }

                    object retVal;
                    if (joinType == JoinType.Cross)
                    {
                        // A cross join takes no keys, so its key argument must evaluate to null,
                        // and anything else raises a calculation error.
                        if (EvaluationVisitor.IsNullValue(context.EvaluateChildExpression(args.Parameters[1])) is not true)
                        {
                            throw new CalculationException("JoinWith: Keys are not supported by cross join operation.", ExceptionCodes.CalculationException, null);
                        }

                        // Every left item is paired with every right item, so 2 left rows and 3
                        // right rows give 6 rows.
                        retVal = array.SelectMany(leftItem =>
                            rightArray.Select(rightItem => new object[] { leftItem, rightItem })
                        ).ToArray();
                    }
                    else
                    {
                        // Each key function must be a FunctionDefinition. The first one keys the
                        // left side, and the second keys the right side, or the first is reused
                        // when only one is given.
                        var functions = Selvano.Utils.Calc.Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[1]))
                            .Cast<FunctionDefinition>().ToArray();
                        if (functions.Length < 1)
                        {
                            throw new CalculationException("JoinWith() requires at least one key expression to operate");
                        }

                        var keyExpressionLeft = functions[0];
                        var keyExpressionRight = functions.Length > 1 ? functions[1] : keyExpressionLeft;

                        // The right side is indexed once by its key. Null keys are stored under
                        // NullValue, so a left row with a null key matches right rows with a null
                        // key.
                        var rightLookup = rightArray.ToLookup(item =>
                                context.EvaluateChildExpression(keyExpressionRight.Expression.ParsedExpression.Root, item) ?? NullValue,
                            row => row);

                        if (joinType == JoinType.LeftOuter)
                        {
                            retVal = array.SelectMany(leftItem =>
                            {
                                var key = context.EvaluateChildExpression(keyExpressionLeft.Expression.ParsedExpression.Root, leftItem) ??
                                          NullValue;
                                var value = rightLookup[key].Select(rightItem =>
                                    new[] { leftItem, rightItem }).ToArray();
                                // In a left outer join, a left row with no match still appears
                                // once, paired with null.
                                if (value.Any() is false)
                                {
                                    return new[] { new[] { leftItem, null } };
                                }

                                return value;
                            }).ToArray();
                        }
                        else
                        {
                            // Every join type other than Cross and LeftOuter takes this inner-join
                            // path, which leaves out left rows that have no match.
                            retVal = array.SelectMany(leftItem =>
                            {
                                var key = context.EvaluateChildExpression(keyExpressionLeft.Expression.ParsedExpression.Root, leftItem) ??
                                          NullValue;
                                return rightLookup[key].Select(rightItem => new object[] { leftItem, rightItem });
                            }).ToArray();
                        }
                    }

                    var result = (object[][]) retVal;

                    // Each pair becomes a row of a two-column table whose columns are named "left"
                    // and "right".
                    return new SimpleDataTable(result, new List<string>(2) { "left", "right" });
                }),
            Function("ImportOdbc",
                [
                    StringArg("connectionString"), StringArg("query"), Int64Arg("queryExecutionTimeout", false)
                ],
                (context, args) =>
                {
                    // The third argument must evaluate to a boxed long, because of the direct
                    // cast. When it is not given, 1800 is passed as the query execution timeout.
                    var connectionString = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture);
                    var selectString = Convert.ToString(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture);
                    var queryExecutionTimeout = args.Parameters.Length > 2
                        ? (int) (long) context.EvaluateChildExpression(args.Parameters[2])
                        : 1800;
                    // External data sources must be allowed before the query runs, and this check
                    // comes after the arguments have been evaluated.
                    if (!context.IsExternalDatasourcesAllowed())
                        throw new CalculationException(
                            "Using ImportODBC() is not allowed in the used ProcessAnalyzer database. Use \"AllowExternalDatasources\" configuration to enable this functionality.");
                    return SimpleDataTable.ReadOdbcTable(connectionString!, selectString!, queryExecutionTimeout: queryExecutionTimeout);
                }, FlagsType.IsPotentiallyLongRunning | FlagsType.RequiresFullFunctionality),
            Function("ReadWebService", [ExpressionArg("parameters", false)],
                (c, args) =>
                {
                    // The same external data source check as ImportOdbc. Only the response body is
                    // returned, and the first out value of CallWebService is discarded.
                    if (!c.IsExternalDatasourcesAllowed())
                        throw new CalculationException(
                            "Using ReadWebService() is not allowed in the used ProcessAnalyzer database. Use \"AllowExternalDatasources\" configuration to enable this functionality.");
                    var param = args.Parameters.Length != 0
                        ? Selvano.Utils.Calc.Functions.ConvertToDictionary(c.EvaluateChildExpression(args.Parameters[0]))
                        : new Dictionary<string, string>();
                    Selvano.Utils.Integration.WebService.CallWebService(out var _, out var body, param, true);
                    return body;
                }, FlagsType.IsPotentiallyLongRunning | FlagsType.RequiresFullFunctionality),
            Function("ParallelRun", [NotNullValueExpressionArg("expression"), ExpressionArg("parameters", false)],
                (c, args) =>
                {
                    // The repeats option defaults to 1 and sets how many times the expression
                    // runs.
                    var parameterValue = (args.Parameters.Length > 1
                            ? Selvano.Utils.Calc.Functions.ConvertToDictionary(c.EvaluateChildExpression(args.Parameters[1]))
                            : new Dictionary<string, string>())
                        .GetParameterValue("repeats", 1);

                    var contextType = c.GetCalculationContextTypeForObject(1L);
                    var expression = args.Parameters[0];
                    // Each run gets its own child context, built from its iteration index and the
                    // one context type computed above, and the expression is evaluated there.
                    // Parallel.ForEach returns only after every run has finished, and errors from
                    // the runs come out as an AggregateException. The results are discarded and
                    // true is returned.
                    Parallel.ForEach(Enumerable.Repeat(0, parameterValue),
                        (item, state, index) =>
                            c.CreateChildContextForParallelExecution(index, contextType).EvaluateChildExpression(expression));
                    return true;
                }),
            OptimizedFunction("Stdevp", [ArrayOfNumbersObjectsAndDates("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) =>
                {
                    // Stdevp is the population standard deviation of each level-1 leaf. A leaf
                    // that is not a collection raises an error, and an empty one gives null. For
                    // [2, 4, 4, 4, 5, 5, 7, 9] the mean is 5, the squared deviations sum to 32,
                    // and √(32 / 8) gives 2.
                    result = context.ReplaceLeafValues(result, 1, item =>
                    {
                        item = item.SafeGetPrimitiveObject();
                        if (item is not ICollection collection)
                            throw new CalculationException("Stdevp function supports only 'array' as a parameter");
                        if (collection.Count == 0)
                            return null;

                        var values = collection.Cast<object?>().ToArray();
                        var first = values.First();
                        if (collection.Count > 1)
                        {
                            var deviation = Math.Sqrt(SumOfSquaredDeviations(values) / values.Length);
                            // For DateTime or TimeSpan data the deviation is in ticks and is
                            // returned as a TimeSpan of that many ticks.
                            if (first is DateTime or TimeSpan)
                                return new TimeSpan((long) deviation);
                            return deviation;
                        }

                        // A single element has no spread: the result is a zero TimeSpan for date
                        // or time data and 0L otherwise.
                        if (first is DateTime or TimeSpan)
                            return new TimeSpan(0L);
                        return 0L;
                    });
                    return result;
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("Stdev", [ArrayOfNumbersObjectsAndDates("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) =>
                {
                    // Stdev is the sample standard deviation, dividing by n − 1, and fewer than
                    // two elements give null. The same eight values give √(32 / 7) ≈ 2.138.
                    result = context.ReplaceLeafValues(result, 1, item =>
                    {
                        item = item.SafeGetPrimitiveObject();
                        if (item is not ICollection collection)
                            throw new CalculationException("Stdev function supports only 'array' as a parameter");
                        if (collection.Count <= 1)
                            return null;

                        var values = collection.Cast<object?>().ToArray();
                        var deviation = Math.Sqrt(SumOfSquaredDeviations(values) / (values.Length - 1));
                        if (values.First() is DateTime or TimeSpan)
                            return new TimeSpan((long) deviation);
                        return deviation;
                    });
                    return result;
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("Varp", [ArrayOfNumbersObjectsAndDates("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) =>
                {
                    // Varp is the population variance, dividing by n: the example values give 32 /
                    // 8 = 4. One element gives 0L and none gives null. Date and time data are not
                    // turned back into a TimeSpan, so the result is in squared ticks.
                    result = context.ReplaceLeafValues(result, 1, item =>
                    {
                        item = item.SafeGetPrimitiveObject();
                        if (item is not ICollection collection)
                            throw new CalculationException("Varp function supports only 'array' as a parameter");
                        if (collection.Count > 1)
                        {
                            var values = collection.Cast<object?>().ToArray();
                            return SumOfSquaredDeviations(values) / values.Length;
                        }

                        if (collection.Count == 1)
                            return 0L;
                        return null;
                    });
                    return result;
                }, FlagsType.IsConstantFoldable),
            OptimizedFunction("Var", [ArrayOfNumbersObjectsAndDates("array")],
                (context, args, func) => func(context, context.EvaluateChildExpression(args.Parameters[0])),
                (context, result) =>
                {
                    // Var is the sample variance, dividing by n − 1: the example values give 32 /
                    // 7 ≈ 4.571. Fewer than two elements give null.
                    result = context.ReplaceLeafValues(result, 1, item =>
                    {
                        item = item.SafeGetPrimitiveObject();
                        if (item is not ICollection collection)
                            throw new CalculationException("Var function supports only 'array' as a parameter");
                        if (collection.Count <= 1)
                            return null;

                        var values = collection.Cast<object?>().ToArray();
                        return SumOfSquaredDeviations(values) / (values.Length - 1);
                    });

                    return result;
                }, FlagsType.IsConstantFoldable),
            Function("TakeSample", [ArrayArg("array"), IntegerArg("sampleSize"), IntegerArg("seed", false), BooleanArg("withReplacements", false), BooleanArg("shuffleIfSampleSizeBigger", false)],
                (context, args) =>
                {
                    // The source must not be null, and the sample size must be at least 1. With a
                    // seed, the same sample can be taken again; without one, a new unseeded Random
                    // is used.
                    var obj = context.EvaluateChildExpression(args.Parameters[0]);
                    if (obj == null)
                        throw new CalculationException("Source cannot be null");
                    var sampleSize = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                    if (sampleSize < 1)
                        throw new CalculationException("SampleSize should be bigger than 0");

                    var seedObj = args.Parameters.Length > 2 ? context.EvaluateChildExpression(args.Parameters[2]) : null;
                    var random = seedObj != null
                        ? new Random(Convert.ToInt32(seedObj))
                        : new Random();

                    var withReplacements = args.Parameters.Length > 3 &&
                                           Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[3]));
                    var shuffleIfSampleSizeBigger = args.Parameters.Length > 4 &&
                                                    Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[4]));

                    // A SimpleDataTable is copied, and only its rows are replaced by the sampled
                    // ones, so the result keeps the source's columns.
                    if (obj is SimpleDataTable st)
                    {
                        var returnVal = new SimpleDataTable(st, true);
                        var rowsInSample = TakeSample(st.Rows.ToArray(), sampleSize, random, withReplacements, shuffleIfSampleSizeBigger);
                        returnVal.Rows = rowsInSample;
                        return returnVal;
                    }

                    // Any other source is turned into an array by GetContextArray and sampled with
                    // the same options.
                    var array = Selvano.Utils.Calc.Functions.GetContextArray(obj);

                    return TakeSample(array, sampleSize, random, withReplacements, shuffleIfSampleSizeBigger);
                }),
            Function("AstToJson", [ExpressionArg("expression"), BooleanArg("includeOriginalsForOptimizations", false)],
                (c, args) =>
                {
                    // The argument is not evaluated. Its syntax tree is walked by the
                    // serialization visitor, and the second flag, false when not given, is passed
                    // to the visitor.
                    var parameter = args.Parameters[0];
                    var sqlAstSerializationVisitor = new AstSerializationVisitor(args.Parameters.Length > 1 &&
                                                                                 Convert.ToBoolean(c.EvaluateChildExpression(args.Parameters[1]),
                                                                                     CultureInfo.InvariantCulture));
                    parameter.Accept(sqlAstSerializationVisitor);
                    return sqlAstSerializationVisitor.Result;
                }),
            Function("BusinessCalendar", [AnythingArg("definition")],
                (context, args) =>
                {
                    // An existing calendar is copied, so the result is a separate object. Any
                    // other definition is used to create a new calendar.
                    var param = context.EvaluateChildExpression(args.Parameters[0]);
                    if (param is BusinessCalendar businessCalendar)
                    {
                        return new BusinessCalendar(businessCalendar);
                    }

                    return CreateBusinessCalendar(param);
                }, FlagsType.IsConstantFoldable),
            Function("Sleep", [AnythingArg("object")],
                (context, args) =>
                {
                    // The duration is either a TimeSpan, rounded to whole milliseconds, or a
                    // number of milliseconds.
                    var obj = context.EvaluateChildExpression(args.Parameters[0]);
                    int millisecondsTimeout = obj is TimeSpan timeSpan
                        ? Convert.ToInt32(timeSpan.TotalMilliseconds)
                        : Convert.ToInt32(obj, CultureInfo.InvariantCulture);
                    var cancellationTokenSource = ProgressHelper.CancellationTokenSource;
                    // When a cancellation source exists, the wait is done on its token's wait
                    // handle, so cancelling ends the sleep early. Without one, the thread sleeps
                    // for the full time. The result is always 0.
                    if (cancellationTokenSource != null)
                        cancellationTokenSource.Token.WaitHandle.WaitOne(millisecondsTimeout);
                    else
                        Thread.Sleep(millisecondsTimeout);
                    return 0;
                }, FlagsType.IsPotentiallyLongRunning),
            Function("CallWebService", [ArrayArg("parameters")],
                (c, args) =>
                {
                    // Like the other external calls, this needs external data sources to be
                    // allowed. The parameters are passed to PerformHttpRequest as a
                    // string-to-object dictionary.
                    if (!c.IsExternalDatasourcesAllowed())
                        throw new CalculationException(
                            "Using CallWebService() is not allowed in the used ProcessAnalyzer database. Use \"AllowExternalDatasources\" configuration to enable this functionality.");
                    return PerformHttpRequest(Selvano.Utils.Calc.Functions.ConvertToStringObjectDictionary(c.EvaluateChildExpression(args.Parameters[0])));
                }, FlagsType.RequiresFullFunctionality),
            Function("Eval", [ExpressionArg("expression")],
                (context, args) =>
                {
                    // The argument must evaluate to a string, which is evaluated as an expression
                    // in this context. RestoreContext is set only after that evaluation returns
                    // normally.
                    if (args.Parameters.Length != 1)
                        throw new CalculationException("Eval-function requires string argument");
                    if (context.EvaluateChildExpression(args.Parameters[0]) is string str)
                    {
                        var returnValue = context.EvaluateExpression(str, (IDictionary<string, object?>?) null);
                        context.RestoreContext = true;
                        return returnValue;
                    }

                    throw new CalculationException("Invalid argument: Eval-function requires string argument");
                }, FlagsType.IsPotentiallyLongRunning),
            Function(new CsvToDataFrameFunction())
        ]);

        // These properties are read without arguments. "_" is the current context value, Now is
        // local time, and "_remove" and "_empty" expose the markers that other functions use to
        // drop results. The memory properties read GC figures at the time of the call, and the
        // available amount is total available memory minus the current memory load.
        FunctionLibrary.Instance.RegisterProperties<BaseContext>(
        [
            Property("_", context => context.Root),
            Property("Now", context => DateTime.Now),
            Property("Null", context => null, FlagsType.IsConstantFoldable),
            Property("_remove", context => RemoveLeafResult.Instance, FlagsType.IsConstantFoldable),
            Property("_empty", context => EmptyResult.Instance, FlagsType.IsConstantFoldable),
            Property("CalcId", context => context.Root is ICalcObject root ? root.CalcId : EmptyResult.Instance),
            Property("CalculationContextTypeName", context => context.GetCalculationContextTypeForObject(context.Root).Name.FormatContextTypeForCalculationContext()),
            Property("InternalTypeName", context => context.Root == null ? "null" : context.Root.GetType().Name),
            Property("UsedProcessMemory", context => GC.GetTotalMemory(false)),
            Property("TotalPhysicalMemory", context => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes),
            Property("AvailablePhysicalMemory", context => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes - GC.GetGCMemoryInfo().MemoryLoadBytes)
        ]);

        // The introspection properties are added only when the flag is false. BuiltInFunctions and
        // BuiltInProperties list the entries for the current context type plus those with no
        // context name, sorted by name, while the All variants list everything.
        if (!fromProcessAnalyzerCore)
        {
            FunctionLibrary.Instance.RegisterProperties<BaseContext>(
            [
                Property("BuiltInFunctions",
                    context =>
                    {
                        var contextName = context.GetCalculationContextTypeForObject(context.Root).Name.FormatContextTypeForCalculationContext();
                        return FunctionLibrary.Instance.Functions.Where(f => f.ContextName == null || contextName == f.ContextName).OrderBy(f => f.Name)
                            .Cast<object>().ToArray();
                    }),
                Property("AllBuiltInFunctions", context => FunctionLibrary.Instance.Functions.OrderBy(f => f.Name).Cast<object>().ToArray()),
                Property("BuiltInProperties", context =>
                {
                    var contextName = context.GetCalculationContextTypeForObject(context.Root).Name.FormatContextTypeForCalculationContext();
                    return FunctionLibrary.Instance.Properties.Where(f => f.ContextName == null || contextName == f.ContextName)
                        .OrderBy(f => f.Name).Cast<object>().ToArray();
                }),
                Property("AllBuiltInProperties", context => FunctionLibrary.Instance.Properties.OrderBy(f => f.Name).Cast<object>().ToArray())
            ]);
        }

        // Gives the sum of squared differences from the mean, which the deviation and variance
        // functions divide by n or n − 1. The first element decides how all values are read: dates
        // and time spans as ticks, anything else as invariant doubles. For [2, 4, 4, 4, 5, 5, 7,
        // 9] the mean is 5 and the result is 32.
        static double SumOfSquaredDeviations(object?[] values)
        {
            var numbers = values[0] switch
            {
                DateTime => values.Select(dt => Convert.ToDouble(Convert.ToDateTime(dt).Ticks)).ToArray(),
                TimeSpan => values.Select(ts => Convert.ToDouble(((TimeSpan) ts!).Ticks)).ToArray(),
                _ => values.Select(i => Convert.ToDouble(i, CultureInfo.InvariantCulture)).ToArray()
            };
            // The mean is taken over the converted numbers and is subtracted from each one before
            // squaring.
            var average = numbers.Average();
            return numbers.Sum(v => (v - average) * (v - average));
        }
    }
}
