/*
 * Lets calculation expressions use a BusinessCalendar by adding a Name property and a TimeDiff
 * function to the shared FunctionLibrary when RegisterToFunctionLibrary runs. Both find the
 * calendar by casting the context's Root, and a static factory and a clone delegate are also
 * provided.
 */
using Antlr4.Runtime.Misc;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Lexing;
using Selvano.Utils.Calc.Parsing;
using System;
using System.Linq.Expressions;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Context for a business calendar
    /// </summary>
    public class BusinessCalendarCalculationContext : BaseContext, IMutableConstant
    {
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterProperties(new BuiltInProperty(typeof(BusinessCalendarCalculationContext), "Name", (context => GetBusinessCalendar(context).Name)));

            FunctionLibrary.Instance.RegisterFunctions(
                new BuiltInFunction(typeof(BusinessCalendarCalculationContext), "TimeDiff",
                    new FunctionDefinition.ParameterDefinition[]
                    {
                        new FunctionDefinition.ParameterDefinition("startTime", true, false, null),
                        new FunctionDefinition.ParameterDefinition("endTime", true, false, null)
                    },
                    (context, args) => 
                    {
                        // Start is evaluated and converted to DateTime before end, and only then
                        // does the calendar compute the difference.
                        var startTime = Functions.ConvertToDateTime(context.EvaluateChildExpression(args.Parameters[0]));
                        var endTime = Functions.ConvertToDateTime(context.EvaluateChildExpression(args.Parameters[1]));
                        return GetBusinessCalendar(context).TimeDiff(startTime, endTime);
                    })
            );
        }

        public BusinessCalendarCalculationContext(BaseContext parent) : base(parent) {}
        public static BaseContext Create(BaseContext parent) => new BusinessCalendarCalculationContext(parent);
        public static Func<object, object> GetCloneConstantFunction() => (obj => ((BusinessCalendar)obj).Clone());
        /// <summary>
        /// The direct cast throws InvalidCastException when Root is not a BusinessCalendar, so Name
        /// and TimeDiff work only under a calendar root.
        /// </summary>
        internal static BusinessCalendar GetBusinessCalendar(BaseContext context) => (BusinessCalendar) context.Root;
    }
}
