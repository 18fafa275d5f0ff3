/*
 * Exposes string operations to the calculation language for a context whose root value is a
 * string. RegisterToFunctionLibrary adds one property, Length, and a set of functions to the
 * shared FunctionLibrary instance under this context type; calculations cannot call them until it
 * has run. Each function reads the root through GetString, evaluates its argument expressions
 * through the context and calls the matching .NET string method. Create and the constructor build
 * a context under a given parent. ArgsParameterToCharArray turns an evaluated array argument into
 * separator or trim characters.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Selvano.Utils.Calc.Context
{
    public class StringCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            // Length is returned as long, as IndexOf and LastIndexOf are; string.Length itself is
            // an int.
            FunctionLibrary.Instance.RegisterProperties<StringCalculationContext>(new BuiltInProperty[]
            {
                Property("Length", context => (long)GetString(context).Length)
            });
            FunctionLibrary.Instance.RegisterFunctions<StringCalculationContext>(new BuiltInFunction[]
            {
                Function("CharAt", new[] { new FunctionDefinition.ParameterDefinition("index", true) }, (context, args) =>
                {
                    var text = GetString(context);
                    // Convert.ToInt32 runs before the bounds check, so a value outside the int
                    // range throws OverflowException rather than the index error below.
                    int index = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                    // Both ends are checked, so for "abc" an index of 3 or -1 raises
                    // CalculationIndexOutOfBoundsException instead of the runtime's
                    // IndexOutOfRangeException.
                    if (index >= text.Length || index < 0)
                        throw new CalculationIndexOutOfBoundsException();
                    // The result is a one-character string, not a char.
                    return text[index].ToString();
                }),
                Function("Contains", new[] { new FunctionDefinition.ParameterDefinition("search", true) }, (context, args) =>
                {
                    var text = GetString(context);
                    // ToString on the evaluated value means a number such as 12 is searched for as
                    // the text "12"; a null result throws on the ToString call.
                    var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    // string.Contains with a string argument compares ordinally, so case and
                    // culture are not folded.
                    return text.Contains(search);
                }),
                Function("EndsWith", new[] { new FunctionDefinition.ParameterDefinition("search", true) }, (context, args) =>
                {
                    var text = GetString(context);
                    var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    // EndsWith with no comparison argument uses the current culture, unlike
                    // IndexOf below, which passes InvariantCulture.
                    return text.EndsWith(search);
                }),
                Function("StartsWith", new[] { new FunctionDefinition.ParameterDefinition("search", true) }, (context, args) =>
                {
                    var text = GetString(context);
                    var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    // Like EndsWith, this uses the current culture because no comparison is
                    // passed.
                    return text.StartsWith(search);
                }),
                Function("IndexOf", new[] { new FunctionDefinition.ParameterDefinition("search", true), new FunctionDefinition.ParameterDefinition("firstIndex") }, (context, args) =>
                {
                    var text = GetString(context);
                    var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    // The optional firstIndex is evaluated only when a second argument is given;
                    // otherwise the search covers the whole string.
                    if (args.Parameters.Length > 1)
                    {
                        var firstIndex = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                        // firstIndex must lie within the string or IndexOf throws
                        // ArgumentOutOfRangeException; a miss gives -1, and "abcabc" searched for
                        // "c" from 3 gives 5.
                        return (long)text.IndexOf(search, firstIndex, StringComparison.InvariantCulture);
                    }
                    else
                        return (long)text.IndexOf(search, StringComparison.InvariantCulture);
                }),
                Function("LastIndexOf", new[] { new FunctionDefinition.ParameterDefinition("search", true), new FunctionDefinition.ParameterDefinition("firstIndex") }, (context, args) =>
                {
                    var text = GetString(context);
                    var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    if (args.Parameters.Length > 1)
                    {
                        var firstIndex = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                        // The search runs backward from firstIndex, so "abcabc" searched for "c"
                        // from 4 gives 2.
                        return (long)text.LastIndexOf(search, firstIndex, StringComparison.InvariantCulture);
                    }
                    else
                        return (long)text.LastIndexOf(search, StringComparison.InvariantCulture);
                }),
                Function("Replace", new[] { new FunctionDefinition.ParameterDefinition("search", true), new FunctionDefinition.ParameterDefinition("replaceWith", true) }, (context, args) =>
                {
                    var text = GetString(context);
                    var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
                    var replaceWith = context.EvaluateChildExpression(args.Parameters[1]).ToString();
                    // Every occurrence is replaced; an empty search string makes string.Replace
                    // throw ArgumentException.
                    return text.Replace(search, replaceWith);
                }),
                Function("Split", new[] { new FunctionDefinition.ParameterDefinition("charArray", true), new FunctionDefinition.ParameterDefinition("removeEmptyEntries", false, false) }, (context, args) =>
                {
                    var text = GetString(context);
                    // The first argument must evaluate to an array of one-character strings, such
                    // as [",", ";"]; the label names the argument in any error.
                    var charArray = ArgsParameterToCharArray(context.EvaluateChildExpression(args.Parameters[0]), "Split() 1st");
                    // removeEmptyEntries defaults to false. When it is given, it is converted with
                    // the invariant culture, so "a,,b" split on "," yields ["a","b"] instead of
                    // ["a","","b"].
                    if (args.Parameters.Length > 1 && Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture))
                        return text.Split(charArray, StringSplitOptions.RemoveEmptyEntries);
                    else
                        return text.Split(charArray);
                }),
                Function("SubString", new[] { new FunctionDefinition.ParameterDefinition("startIndex", true), new FunctionDefinition.ParameterDefinition("length") }, (context, args) =>
                {
                    var text = GetString(context);
                    // The start index is converted to int first, so out-of-range numbers throw
                    // OverflowException.
                    var startIndex = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
                    if (args.Parameters.Length > 1)
                    {
                        var length = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                        // Substring throws ArgumentOutOfRangeException when startIndex or
                        // startIndex+length falls outside the string; for "abcdef", SubString(2,
                        // 3) gives "cde".
                        return text.Substring(startIndex, length);
                    }
                    else
                        return text.Substring(startIndex);
                }),
                Function("ToLower", null, (context, args) =>
                {
                    var text = GetString(context);
                    // Invariant-culture casing gives the same result whatever the machine's
                    // culture is.
                    return text.ToLower(CultureInfo.InvariantCulture);
                }),
                Function("ToUpper", null, (context, args) =>
                {
                    var text = GetString(context);
                    return text.ToUpper(CultureInfo.InvariantCulture);
                }),
                Function("Trim", new[] { new FunctionDefinition.ParameterDefinition("trimCharacters") }, (context, args) =>
                {
                    var text = GetString(context);
                    // With no argument, Trim strips white space. With an array, it strips only the
                    // listed characters from both ends.
                    if (args.Parameters.Length != 0)
                    {
                        var trimChars = ArgsParameterToCharArray(context.EvaluateChildExpression(args.Parameters[0]), "Trim() 1st");
                        return text.Trim(trimChars);
                    }
                    else
                        return text.Trim();
                }),
                Function("Base64Encode", null, (context, args) =>
                {
                    var text = GetString(context);
                    // GetString casts the root, so a null root arrives here as null and the result
                    // stays null.
                    if (text == null)
                        return null;
                    // Empty input returns an empty string without encoding.
                    if (text.Length == 0)
                        return string.Empty;
                    // Text becomes UTF-8 bytes before Base64, so "hi" encodes to "aGk=".
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
                }),
                Function("Base64Decode", null, (context, args) =>
                {
                    var text = GetString(context);
                    if (text == null)
                        return null;
                    if (text.Length == 0)
                        return string.Empty;
                    try
                    {
                        // Decoded bytes are read as UTF-8. Only malformed Base64 is caught, and it
                        // is rethrown as a CalculationException that quotes the input.
                        return Encoding.UTF8.GetString(Convert.FromBase64String(text));
                    }
                    catch (FormatException e)
                    {
                        throw new CalculationException($"The input [{text}] is not a valid Base-64 string.", e);
                    }
                })
            });
        }

        public StringCalculationContext(BaseContext parent) : base(parent)
        {
        }

        /// <summary>
        /// This static factory has the shape of a constructor that takes a parent context, and it
        /// returns the new context typed as BaseContext.
        /// </summary>
        public static BaseContext Create(BaseContext parent)
        {
            return new StringCalculationContext(parent);
        }

        /// <summary>
        /// Accepts any IEnumerable whose items each turn into a one-character string. A plain
        /// string such as ",;" enumerates as chars and so passes. An item of any other length
        /// throws while the array is being built.
        /// </summary>
        private static char[] ArgsParameterToCharArray(object argsParameter, string argumentText)
        {
            var argArray = argsParameter as IEnumerable;
            var charArray = argArray?.Cast<object>().Select(item =>
            {
                var itemText = item.ToString();
                if (itemText.Length != 1)
                    throw new CalculationException($"{argumentText} argument strings in array must one character long. '{itemText}'", ExceptionCodes.CalculationException);
                return itemText[0];
            }).ToArray();
            // A non-enumerable argument leaves charArray null and gets this error. Length errors
            // from the projection above are raised before this point.
            if (charArray == null)
                throw new CalculationException($"{argumentText} argument must be array of strings", ExceptionCodes.CalculationException);
            return charArray;
        }

        internal static string GetString(BaseContext context)
        {
            // This is a direct cast, so a root that is not a string throws InvalidCastException,
            // and a null root passes through as null.
            return (string)context.Root;
        }
    }
}
