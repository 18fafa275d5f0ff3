/*
 * Exposes a string held as the context root to expressions through a Length property plus search,
 * slicing, splitting, case and trimming functions registered on the shared FunctionLibrary. Each
 * function reads the string through GetString and turns its arguments into text with ToString or
 * into integers with Convert.ToInt32. Split and Trim share ArgsParameterToCharArray, which
 * requires an enumerable of one-character strings. The root string is never modified, and every
 * function returns a new value.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
  public class StringCalculationContext : BaseContext
  {
    #region RegisterToFunctionLibrary

    public static void RegisterToFunctionLibrary()
    {
      FunctionLibrary.Instance
        .RegisterProperties( 
          new BuiltInProperty(typeof(StringCalculationContext), "Length", (context) => GetString(context).Length)
        )
        .RegisterFunctions(
          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "CharAt",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("index", true) },
            function: (context, args) => {
              var v = GetString(context);
              // Convert.ToInt32 rounds fractional numbers to even, so 2.5 gives index 2. Indexes
              // outside 0 to Length - 1 throw CalculationIndexOutOfBoundsException.
              var index = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
              if (index >= v.Length || index < 0)
                throw new CalculationIndexOutOfBoundsException();
              // The character is returned as a one-character string, not as a char.
              return v[index].ToString();
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "Contains",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("search", true) },
            function: (context, args) =>
            {
              var v = GetString(context);
              var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
              // string.Contains compares ordinally, while EndsWith and StartsWith below use the
              // current culture's comparison.
              return v.Contains(search);
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "EndsWith",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("search", true) },
            function: (context, args) =>
            {
              var v = GetString(context);
              var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
              return v.EndsWith(search);
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "StartsWith",
            parameters: new [] { new FunctionDefinition.ParameterDefinition("search", true) },
            function: (context, args) =>
            {
              var v = GetString(context);
              var search = context.EvaluateChildExpression(args.Parameters[0]).ToString();
              return v.StartsWith(search);
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "IndexOf",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("search", true), new FunctionDefinition.ParameterDefinition("firstIndex") },
            function: (context, args) =>
            {
              var v = GetString(context);
              var arg0 = context.EvaluateChildExpression(args.Parameters[0]).ToString();
              if (args.Parameters.Length > 1)
              {
                var firstIndex = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                // The search starts at firstIndex and moves forward using the invariant culture,
                // and -1 means no match. A firstIndex beyond Length makes string.IndexOf throw
                // ArgumentOutOfRangeException.
                return v.IndexOf(arg0, firstIndex, StringComparison.InvariantCulture);
              }
              else
              {
                return v.IndexOf(arg0, StringComparison.InvariantCulture);
              }
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "LastIndexOf",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("search", true), new FunctionDefinition.ParameterDefinition("firstIndex") },
            function: (context, args) =>
            {
              var v = GetString(context);
              var arg0 = context.EvaluateChildExpression(args.Parameters[0]).ToString();
              if (args.Parameters.Length > 1)
              {
                var firstIndex = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                // Here firstIndex is where the backward search begins, and only matches lying
                // entirely at or before it count. For example, "abcabc".LastIndexOf("abc", 4)
                // gives 0, because the match at 3 would end at 5.
                return v.LastIndexOf(arg0, firstIndex, StringComparison.InvariantCulture);
              }
              else
              {
                return v.LastIndexOf(arg0, StringComparison.InvariantCulture);
              }
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "Replace",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("search", true), new FunctionDefinition.ParameterDefinition("replaceWith", true) },
            function: (context, args) =>
            {
              var v = GetString(context);
              var arg0 = context.EvaluateChildExpression(args.Parameters[0]).ToString();
              var arg1 = context.EvaluateChildExpression(args.Parameters[1]).ToString();
              // string.Replace swaps every occurrence using ordinal comparison. An empty search
              // string makes it throw ArgumentException.
              return v.Replace(arg0, arg1);
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "Split",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("charArray", true), new FunctionDefinition.ParameterDefinition("removeEmptyEntries") },
            function: (context, args) =>
            {
              var v = GetString(context);
              // A plain string is itself enumerable, so "," or ",;" works as the separator list,
              // as does an array of one-character strings.
              var arg0 = ArgsParameterToCharArray(context.EvaluateChildExpression(args.Parameters[0]), "Split() 1st");
              // With removeEmptyEntries true, "a,,b" split on ',' gives a and b instead of a, an
              // empty string and b.
              if (args.Parameters.Length > 1 && Convert.ToBoolean(context.EvaluateChildExpression(args.Parameters[1]), CultureInfo.InvariantCulture))
                return v.Split(arg0, StringSplitOptions.RemoveEmptyEntries);
              return v.Split(arg0);
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "SubString",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("startIndex", true), new FunctionDefinition.ParameterDefinition("length") },
            function: (context, args) =>
            {
              var v = GetString(context);
              var arg0 = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[0]));
              if (args.Parameters.Length > 1)
              {
                var arg1 = Convert.ToInt32(context.EvaluateChildExpression(args.Parameters[1]));
                // string.Substring throws ArgumentOutOfRangeException when startIndex or
                // startIndex + length falls outside the string.
                return v.Substring(arg0, arg1);
              }
              else
              {
                return v.Substring(arg0);
              }
            }),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "ToLower",
            function: (context, args) => GetString(context).ToLower(CultureInfo.InvariantCulture)),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "ToUpper",
            function: (context, args) => GetString(context).ToUpper(CultureInfo.InvariantCulture)),

          new BuiltInFunction(
            functionType: typeof(StringCalculationContext),
            functionName: "Trim",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("trimCharacters") },
            function: (context, args) =>
            {
              var v = GetString(context);
              // With an argument, any of the given characters are removed from both ends. Without
              // it, Trim removes white space.
              if (args.Parameters.Length > 0)
              {
                var trimCharArray = ArgsParameterToCharArray(context.EvaluateChildExpression(args.Parameters[0]), "Trim() 1st");
                return v.Trim(trimCharArray);
              }
              else
              {
                return v.Trim();
              }
            })
        );
    }

    #endregion

    #region Constructor

    public StringCalculationContext(BaseContext parent) : base(parent)
    {
    }

    #endregion

    #region Factory method

    public static BaseContext Create(BaseContext parent)
    {
      return new StringCalculationContext(parent);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Non-enumerable arguments, such as a number, yield null and are rejected. Each element's text
    /// is converted by ArgToChar.
    /// </summary>
    private static char[] ArgsParameterToCharArray(object argsParameter, string argumentText)
    {
      var paramCharArray = (
        argsParameter is IEnumerable argsParamEnum ?
        from object item in argsParamEnum select ArgToChar(item?.ToString(), argumentText) : null)?.ToArray();

      if (paramCharArray == null)
        throw new CalculationException($"{argumentText} argument must be array of strings");
      return paramCharArray;
    }

    private static char ArgToChar(string v, string argumentText)
    {
      // Only exactly one character is accepted, so "ab" and "" are both rejected.
      if (v.Length != 1)
        throw new CalculationException($"{argumentText} argument strings in array must one character long. '{v}'");
      return v[0];
    }

    /// <summary>
    /// Casts Root, so a root that is not a string throws InvalidCastException.
    /// </summary>
    internal static string GetString(BaseContext context)
    {
      return (string)context.Root;
    }

    #endregion
  }
}
