/*
 * Helpers that build parameter definitions and simple function and property registrations for
 * built-in functions. Most parameter helpers go through Arg, which fixes the name, whether the
 * parameter is mandatory, whether it repeats, and the FunctionArgument types it adds. Several
 * helpers produce identical definitions and differ only in their names.
 */
using static Selvano.Utils.Calc.FunctionDefinition;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Parameter definitions for the built-in function registrations: each names one parameter and
    /// the kind of value it takes.
    /// </summary>
    public abstract partial class BaseContext
    {
        /// <summary>
        /// A plain parameter from its name alone, without the type set or flags that Arg assigns.
        /// </summary>
        public static ParameterDefinition Parameter(string name) => new ParameterDefinition(name);

        /// <summary>
        /// A function without parameters.
        /// </summary>
        public static BuiltInFunction Function(string name, Func<BaseContext, object> functionBody, FlagsType flags = FlagsType.None) =>
            Function(name, new List<ParameterDefinition>(), (context, args) => functionBody(context), flags);

        /// <summary>
        /// A property without an argument form, with flags.
        /// </summary>
        public static BuiltInProperty Property(string name, Func<BaseContext, object> functionBody, FlagsType flags) =>
            Property(name, functionBody, null, flags);

        /// <summary>
        /// A group of parameters that repeats as a whole, e.g. key, value, key, value, ...
        /// </summary>
        public static ParameterDefinition Variadic(params ParameterDefinition[] parameters) =>
            new ParameterDefinition(null, true, true, parameters);

        /// <summary>
        /// Shared builder: the given types go to AdditionalAvailableTypes, and the not-null flag is
        /// set only for value expressions that must not be null.
        /// </summary>
        private static ParameterDefinition Arg(string name, bool isMandatory, FunctionArgument types,
            bool isRepeating = false, bool isNotNullValueExpression = false) =>
            new ParameterDefinition(name, isMandatory, isRepeating)
            {
                AdditionalAvailableTypes = types,
                IsNotNullValueExpression = isNotNullValueExpression,
            };

        /// <summary>
        /// Accepts every non-array type plus any array, whether the parameter is mandatory or
        /// optional.
        /// </summary>
        public static ParameterDefinition AnythingArg(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.AllWithoutArrays | FunctionArgument.AnyArray);
        /// <summary>
        /// Always optional and repeating, so a call may pass zero or more values of any type.
        /// </summary>
        public static ParameterDefinition AnythingArgRepeating(string name) => Arg(name, false, FunctionArgument.AllWithoutArrays | FunctionArgument.AnyArray, isRepeating: true);
        /// <summary>
        /// Adds no types (FunctionArgument.None); the parameter is described only by its name and
        /// flags.
        /// </summary>
        public static ParameterDefinition ExpressionArg(string name, bool isMandatory = true, bool isRepeating = false) => Arg(name, isMandatory, FunctionArgument.None, isRepeating);
        /// <summary>
        /// Mandatory and repeating: at least one expression, then as many more as given.
        /// </summary>
        public static ParameterDefinition ExpressionsArg(string name) => Arg(name, true, FunctionArgument.None, isRepeating: true);
        /// <summary>
        /// The same as ExpressionArg except for the IsNotNullValueExpression flag.
        /// </summary>
        public static ParameterDefinition NotNullValueExpressionArg(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.None, isNotNullValueExpression: true);
        public static ParameterDefinition StringArg(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.String);
        /// <summary>
        /// Always mandatory. It yields the same definition as StringArg with isMandatory left true.
        /// </summary>
        public static ParameterDefinition SqlStringArg(string name) => Arg(name, true, FunctionArgument.String);
        public static ParameterDefinition NumberArg(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.Number);
        /// <summary>
        /// IntegerArg and Int64Arg carry the same Number type as NumberArg, so all three
        /// definitions match for equal arguments.
        /// </summary>
        public static ParameterDefinition IntegerArg(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.Number);
        public static ParameterDefinition Int64Arg(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.Number);
        public static ParameterDefinition BooleanArg(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.Boolean);
        /// <summary>
        /// NullLiteralArg and FunctionDefinitionArg match a mandatory, non-repeating ExpressionArg.
        /// </summary>
        public static ParameterDefinition NullLiteralArg(string name) => Arg(name, true, FunctionArgument.None);
        public static ParameterDefinition FunctionDefinitionArg(string name) => Arg(name, true, FunctionArgument.None);
        /// <summary>
        /// The same array type as AnyArray, but this helper can also make the parameter repeat.
        /// </summary>
        public static ParameterDefinition ArrayArg(string name, bool isMandatory = true, bool isRepeating = false) => Arg(name, isMandatory, FunctionArgument.AnyArray, isRepeating);
        public static ParameterDefinition AnyArray(string name, bool isMandatory = true) => Arg(name, isMandatory, FunctionArgument.AnyArray);
        public static ParameterDefinition HierarchicalArrayArg(string name) => Arg(name, true, FunctionArgument.AnyArray);
        public static ParameterDefinition ArrayWithAnyObjectArg(string name) => Arg(name, true, FunctionArgument.AnyArray);
        /// <summary>
        /// ArrayObjectOrStringArg and ArrayOrStringObjectArg accept the same set: any array, a
        /// string or a dictionary.
        /// </summary>
        public static ParameterDefinition ArrayObjectOrStringArg(string name) => Arg(name, true, FunctionArgument.AnyArray | FunctionArgument.String | FunctionArgument.Dictionary);
        public static ParameterDefinition ArrayOrStringObjectArg(string name) => Arg(name, true, FunctionArgument.AnyArray | FunctionArgument.String | FunctionArgument.Dictionary);
        public static ParameterDefinition ArrayOfBooleansStringsNumbersAndDates(string name) => Arg(name, true, FunctionArgument.AnyArray | FunctionArgument.Boolean | FunctionArgument.String | FunctionArgument.Number | FunctionArgument.DateTime);
        /// <summary>
        /// Accepts any array, a number or a date-time, always as a mandatory parameter.
        /// </summary>
        public static ParameterDefinition ArrayOfNumbersObjectsAndDates(string name) => Arg(name, true, FunctionArgument.AnyArray | FunctionArgument.Number | FunctionArgument.DateTime);
    }
}
