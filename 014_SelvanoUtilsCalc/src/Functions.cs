/*
 * Helpers that normalize calculator values into arrays, matrices, dictionaries and scalars,
 * whether they arrive as a HierarchicalArray (a Root paired with an object[]), a plain array,
 * another enumerable, a dictionary or a SimpleDataTable. Most converters first call
 * SafeGetPrimitiveObject, so a wrapper and its bare Array convert the same way.
 * ConvertToObjectDictionary keys entries by each wrapper's Root, turning numbers into Int64 and a
 * null Root into BaseContext.NullValue, and ConvertToHierarchicalObject turns that marker back
 * into null. The file also maps distance names to Accord distance objects, writes JSON, trims
 * context type names and resolves string-literal escapes. MLModel trains a random forest, and its
 * Transform relies on the column list and classifier that Train (or Clone) sets.
 */
using Accord.Math;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils;
using Selvano.Utils.Calc.Context;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Utility functions that may be used by any calculator.
    /// </summary>
    public static partial class Functions
    {
        /// <summary>
        /// HierarchicalArray is tested first so that its Root can be handed back through ha. An
        /// object[] is returned without copying, while any other IEnumerable&lt;object&gt; is
        /// copied into a new array. A string is not an IEnumerable&lt;object&gt;, so it falls
        /// through to false, with both outs set to null.
        /// </summary>
        public static bool GetContextArray(object obj, out object[] array, out HierarchicalArray ha)
        {
            if (obj is HierarchicalArray o)
            {
                ha = o;
                array = o.Array;
                return true;
            }
            if (obj is object[] objectArray)
            {
                ha = null;
                array = objectArray;
                return true;
            }
            if (obj is IEnumerable<object> enumerable)
            {
                ha = null;
                array = enumerable.ToArray();
                return true;
            }
            ha = null;
            array = null;
            return false;
        }

        /// <summary>
        /// ha is null whenever obj is not a wrapper, and obj is then returned unchanged.
        /// </summary>
        public static object SafeGetPrimitiveObject(this object obj, out HierarchicalArray ha)
        {
            ha = obj as HierarchicalArray;
            if (ha is object) obj = ha.Array;
            return obj;
        }

        public static object SafeGetPrimitiveObject(this object obj)
        {
            return SafeGetPrimitiveObject(obj, out HierarchicalArray _);
        }

        /// <summary>
        /// Unlike the out-overload, this drops the Root and reports a non-sequence as null rather
        /// than as false.
        /// </summary>
        public static object[] GetContextArray(this object obj)
        {
            var primitive = SafeGetPrimitiveObject(obj);
            var array = primitive as object[];
            if (array is null)
            {
                if (!(primitive is IEnumerable<object> enumerable))
                    return (object[])null;
                array = enumerable.ToArray();
            }
            return array;
        }

        /// <summary>
        /// A wrapper is unwrapped first. A SimpleDataTable becomes one array per row. Anything that
        /// is not a sequence, including a string or null, is either wrapped as a one-element array
        /// or rejected, depending on convertObjectToArrayAutomatically.
        /// </summary>
        public static object[] ConvertToArray(this object obj, bool convertObjectToArrayAutomatically = false, bool cloneData = false)
        {
            obj = Functions.SafeGetPrimitiveObject(obj);
            switch (obj)
            {
                case object[] objArray:
                    // This is a shallow copy: the new array holds the same element objects.
                    if (cloneData) return ((object[])obj).ToArray<object>();
                    return objArray;
                case SimpleDataTable simpleDataTable:
                    var arr = simpleDataTable.Rows.Select(row => row.ToArray()).ToArray();
                    return arr;
                case IEnumerable<object> _:
                    return ((IEnumerable<object>)obj).ToArray();
                default:
                    if (convertObjectToArrayAutomatically)
                        return new object[1] { obj };
                    throw new CalculationException("Array expected");
            }
        }

        /// <summary>
        /// Any IEnumerable yields its first element, so the string "abc" gives the char 'a'. First
        /// throws on an empty sequence.
        /// </summary>
        public static object CoerceToAtomicPrimitive(object obj)
        {
            obj = SafeGetPrimitiveObject(obj);
            return obj is IEnumerable objs ? objs.Cast<object>().First<object>() : obj;
        }

        /// <summary>
        /// Non-wrappers give the EmptyResult.Instance marker instead of null.
        /// </summary>
        public static object GetContextOfObject(this object obj)
        {
            return obj is HierarchicalArray a ? a.Root : EmptyResult.Instance;
        }

        public static Dictionary<string, string> ConvertToDictionary(this object obj)
        {
            // A lone wrapper becomes one entry mapping its Root to its items joined by commas, so
            // Root "k" with [1, 2] gives "k" -> "1,2". Any other non-enumerable gives null.
            if (!(obj is IEnumerable)) return obj switch
            {
                HierarchicalArray ha => new Dictionary<string, string>
                {
                    { Convert.ToString(ha.Root, CultureInfo.InvariantCulture), String.Join(",", ha.Array.Select(it => Convert.ToString(it, CultureInfo.InvariantCulture))) }
                },
                _ => null
                };
            if (obj is IDictionary dictionary)
                return dictionary.Keys.Cast<object>().ToDictionary(key => Convert.ToString(key, CultureInfo.InvariantCulture), key => key is null ? null : Convert.ToString(dictionary[key], CultureInfo.InvariantCulture));
            Dictionary<string, string> result = new Dictionary<string, string>();
            // Only wrapper items contribute here, and a later wrapper with the same Root text
            // overwrites an earlier one. A string is enumerable but yields chars, so it produces
            // an empty dictionary.
            foreach(var o in (IEnumerable)obj)
            {
                if (o is HierarchicalArray ha)
                {
                    var key = Convert.ToString(ha.Root, CultureInfo.InvariantCulture);
                    if (!(key is null))
                        result[key] = String.Join(",", ha.Array.Select(it => Convert.ToString(it, CultureInfo.InvariantCulture)));
                }
            }
            return result;
        }

        public static IDictionary<object, object> ConvertToObjectDictionary(this object obj, bool convertArrayOfLength1ToScalar, bool allowEmptyValues = false, bool returnConcurrentDictionary = false)
        {
            List<object> keyOrderList = null;
            // With keyOrderList null, no key order is recorded, and an empty wrapper maps to
            // EmptyResult.Instance.
            return ConvertToObjectDictionary(obj, convertArrayOfLength1ToScalar, allowEmptyValues, ref keyOrderList, EmptyResult.Instance, returnConcurrentDictionary);
        }

        public static IDictionary<object, object> ConvertToObjectDictionary(object obj, bool convertArrayOfLength1ToScalar, bool allowEmptyValues, ref List<object> keyOrderList, object defaultValue = null, bool returnConcurrentDictionary = false)
        {
            IDictionary<object, object> dictionary;
            // A string is enumerable, so it is rejected explicitly.
            if (!(obj is IEnumerable enumerable) || obj is string) 
                throw new CalculationException("Array expected");
            if (!returnConcurrentDictionary)
                dictionary = new Dictionary<object, object>();
            else
                dictionary = new ConcurrentDictionary<object, object>();
            foreach (object item in enumerable)
            {
                // For Root 2.0 with Array [5] and convertArrayOfLength1ToScalar set, the entry is
                // 2L -> 5. Without the flag, or with two or more items, the value is the whole
                // array, and an empty array maps to defaultValue.
                if (item is HierarchicalArray o)
                {
                    int length = o.Array.Length;
                    // Dictionary keys cannot be null, so BaseContext.NullValue stands in for a
                    // null Root.
                    object mostPrecise = o.Root is null ? BaseContext.NullValue : ConvertToMostPreciseType(o.Root);
                    if (length == 0)
                        dictionary[mostPrecise] = defaultValue;
                    else if (!convertArrayOfLength1ToScalar || length > 1)
                        dictionary[mostPrecise] = o.Array;
                    else
                        dictionary[mostPrecise] = o.Array[0];
                    // A repeated key overwrites its value but is appended to keyOrderList again.
                    keyOrderList?.Add(mostPrecise);
                }
                else if (allowEmptyValues)
                {
                    // Plain items become keys with defaultValue only when allowEmptyValues is set.
                    // Null items are skipped, and without the flag plain items are ignored.
                    if (item != null)
                    {
                        dictionary[item] = defaultValue;
                        keyOrderList?.Add(item);
                    }
                }
            }
            return dictionary;
        }

        public static object ConvertToMostPreciseType(this object obj)
        {
            // Convert.ChangeType rounds fractional values to the nearest even integer, so 2.5
            // becomes 2 and 3.5 becomes 4. Keys 1 and 1.0 therefore collapse into one entry.
            return (obj is string || !obj.IsNumber()) ? obj : Convert.ChangeType(obj, TypeCode.Int64);
        }

        public static HierarchicalArray[] ConvertToHierarchicalObject(this IDictionary<object, List<object>> dict)
        {
            // BaseContext.NullValue stands in for a null key in the dictionary and turns back
            // into a null Root here.
            return dict.Select(item => new HierarchicalArray(item.Key == BaseContext.NullValue ? null : item.Key, item.Value.ToArray())).ToArray();
        }

        public static HierarchicalArray[] ConvertToHierarchicalObject<T>(IDictionary<T, object> dict)
        {
            // Each value is wrapped in a one-element array, and the key becomes the Root.
            return dict.Select(item => new HierarchicalArray((object)item.Key, new object[1] { item.Value })).ToArray();
        }

        public static T[][] GetAsMatrix<T>(this object obj, Func<object, T> converter)
        {
            // Each row also goes through ConvertToArray, so a scalar row throws "Array expected".
            // Rows may differ in length.
            return ConvertToArray(obj).Select(row => ConvertToArray(row).Select(converter).ToArray()).ToArray();
        }

        public static object[][] GetAsMatrix(this object obj, bool cloneData = false)
        {
            // cloneData copies the outer array and each row array, but the cells themselves are
            // shared.
            return ConvertToArray(obj, cloneData: cloneData).Select(row => ConvertToArray(row, cloneData: cloneData)).ToArray();
        }

        public static object GetDistanceFunction(object distObj)
        {
            // A null name gives null, whereas an unknown name throws.
            if (distObj is null) return null;
#pragma warning disable IDE0072 // Add missing cases
            // Matching ignores case and surrounding whitespace, so " Cosine " selects Cosine.
            switch (distObj.ToString().Trim().ToLower())
            {
                case "cosine": return new Accord.Math.Distances.Cosine();
                case "euclidean": return new Accord.Math.Distances.Euclidean();
                case "squareeuclidean": return new Accord.Math.Distances.SquareEuclidean();
                case "hamming": return new Accord.Math.Distances.Hamming();
                case "jaccard": return new Accord.Math.Distances.Jaccard();
                case "manhattan": return new Accord.Math.Distances.Manhattan();
                case "matching": return new Accord.Math.Distances.Matching();
                case "default": return new Accord.Math.Distances.SquareEuclidean();
            }
            throw new CalculationException($"Unsupported distance function: {distObj}");
#pragma warning restore IDE0072 // Add missing cases
        }

        public static string ToJson(this object obj)
        {
            if (obj is null) return "null";
            // Enumerables that are not dictionaries become compact JSON arrays, and everything
            // else becomes a JSON object. Null becomes the literal text null.
            return obj is IEnumerable && !(obj is IDictionary) ? JArray.FromObject(obj).ToString(Formatting.None, Array.Empty<JsonConverter>()) : JObject.FromObject(obj).ToString(Formatting.None, Array.Empty<JsonConverter>());
        }

        public static string FormatContextTypeForCalculationContext(this string contextTypeName)
        {
            // The BaseContext name itself maps to null, as does a null input.
            var result = contextTypeName == typeof(BaseContext).Name ? null : contextTypeName;
            if (result?.EndsWith("CalculationContext") == true)
            {
                // "SalesCalculationContext" becomes "Sales"; a name without the suffix is returned
                // unchanged.
                return result.Substring(0, result.Length - "CalculationContext".Length);
            }
            return result;
        }

        /// <summary>
        /// Text of a string literal with its escapes resolved; with hasQuotes the first and last
        /// characters are the quotes and are dropped. An unknown escape goes to
        /// onUnsupportedEscape, a backslash at the very end to onEndsWithEscape.
        /// </summary>
        public static string ExtractStringFromLiteral(string literal, bool hasQuotes, Action<char> onUnsupportedEscape, Action onEndsWithEscape)
        {
            if (hasQuotes)
                literal = literal.Substring(1, literal.Length - 2);
            var sb = new StringBuilder(literal.Length);
            for (int i = 0; i < literal.Length; i++)
            {
                var c = literal[i];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                // The index moves onto the escape character. A trailing backslash is reported and
                // dropped.
                if (++i == literal.Length)
                {
                    onEndsWithEscape();
                    break;
                }
                var escapeType = literal[i];
                switch (escapeType)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'v': sb.Append('\v'); break;
                    case '0': sb.Append('\0'); break;
                    case 'u' when i + 4 < literal.Length && int.TryParse(literal.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code):
                        sb.Append((char)code);
                        // This skips the four digits; the loop's own increment then moves past the
                        // last one.
                        i += 4;
                        break;
                    case '\\': case '"': case '\'': case '`': case '$':
                        sb.Append(escapeType);
                        break;
                    default:
                        // Nothing is appended for an unknown escape, neither the backslash nor the
                        // character, so the callback decides what happens.
                        onUnsupportedEscape(escapeType);
                        break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// A value list tagged with a context Root. Root is fixed at construction, but Array can be
    /// replaced later.
    /// </summary>
    public class HierarchicalArray
    {
        public object Root { get; }
        public object[] Array { get; set; }
        public HierarchicalArray(object root, object[] array)
        {
            Root = root;
            Array = array;
        }

        /// <inheritdoc/>
        public override string ToString()
        {
            StringBuilder contents = new StringBuilder();

            // The shared static indent level is raised while the items print, so nested wrappers
            // indent deeper. It is lowered again before the header line is built.
            ExtensionMethods.PrettyPrintIndentLevel++;
            var indentStr = ExtensionMethods.GetIndentString(ExtensionMethods.PrettyPrintIndentLevel);
            Array.Each((item, id) => contents.Append(
                $"{indentStr}{id} \t{item.ToPrettyString()}{Environment.NewLine}"));
            ExtensionMethods.PrettyPrintIndentLevel--;
            indentStr = ExtensionMethods.GetIndentString(ExtensionMethods.PrettyPrintIndentLevel);
            return $"{indentStr}Context=\"{Root.ToPrettyString()}\", Length={Array.Length}{Environment.NewLine}{contents}";
        }
    }

    /// <summary>
    /// Wraps an Accord random-forest classifier plus the column selection made during training.
    /// </summary>
    public class MLModel
    {
        public string Type;
        public Dictionary<string, string> Parameters;
        public Accord.MachineLearning.ClassifierBase<double[], int> Classifier;
        /// <summary>
        /// Indices of the training columns that held more than one distinct value. Transform keeps
        /// only these columns.
        /// </summary>
        private List<int> usedColumns;

        public MLModel(string type, Dictionary<string, string> parameters)
        {
            this.Type = type;
            this.Parameters = parameters;
        }

        /// <summary>
        /// A copy with its own parameters that shares the trained classifier.
        /// </summary>
        public MLModel Clone()
        {
            // The parameter dictionary and column list are copied, but the trained Classifier
            // object is shared.
            return new MLModel(Type, Parameters != null ? new Dictionary<string, string>(Parameters) : null)
            {
                Classifier = Classifier,
                usedColumns = usedColumns != null ? new List<int>(usedColumns) : null,
            };
        }

        public object Train(double[][] inputData, object[] outcomes, Dictionary<string, string> parameters)
        {
            // Fixing the global Accord seed makes repeated training on the same data build the
            // same forest.
            Accord.Math.Random.Generator.Seed = 1;

            usedColumns = new List<int>();
            // The column count comes from the first row, so empty inputData throws. Rows [1,5] and
            // [2,5] give usedColumns [0], because column 1 never varies.
            for (int i = 0; i < inputData[0].Length; i++)
            {
                int uniques = inputData.Select(row => row[i]).Distinct().Count();
                if (uniques > 1)
                    usedColumns.Add(i);
            }

            var X = inputData.Select((row, ind) => usedColumns.Select(col => inputData[ind][col]).ToArray()).ToArray();
            // Outcomes become integer class labels through Convert.ToInt32, which rounds
            // non-integers.
            var Y = outcomes.Select(Convert.ToInt32).ToArray();

            var teacher = new Accord.MachineLearning.DecisionTrees.RandomForestLearning()
            {
                NumberOfTrees = parameters.GetParameterValue<int>("NumberOfTrees", 10),
                SampleRatio = parameters.GetParameterValue<double>("SampleRatio", .632),
            };
            var forest = teacher.Learn(X, Y);


            Classifier = forest;

            return forest;
        }

        public object Transform(double[][] inputData, Dictionary<string, string> parameters)
        {
            // This keeps the same columns chosen in Train, so every row needs at least as many
            // columns as the largest stored index plus one.
            var X = inputData.Select((row, ind) => usedColumns.Select(col => inputData[ind][col]).ToArray()).ToArray();

            // One predicted int class per input row, boxed so it fits the object[] results used
            // elsewhere.
            var score = Classifier.Decide(X);
            var res = score.Select(item => (object)item).ToArray();
            return res;
        }
    }
}
