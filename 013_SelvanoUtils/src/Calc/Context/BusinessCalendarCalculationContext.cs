/*
 * Exposes a BusinessCalendar to the expression engine by registering one property, Name, and one
 * function, TimeDiff, with the shared function library. Both delegates reach the calendar by
 * casting the evaluation context's Root, so they only work when that root is a BusinessCalendar.
 * Create wraps a parent context, and GetCloneConstantFunction supplies the delegate that copies
 * calendar constants.
 */
using Selvano.Utils.Properties;
using System;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Context
{
    public class BusinessCalendarCalculationContext : BaseContext, IMutableConstant
    {
		public static void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterProperties<BusinessCalendarCalculationContext>(new BuiltInProperty[]
			{
				Property("Name", (BaseContext context) => GetBusinessCalendar(context).Name, null, FunctionDefinition.FlagsType.None)
			});
			FunctionLibrary.Instance.RegisterFunctions<BusinessCalendarCalculationContext>(new BuiltInFunction[]
			{
				Function("TimeDiff", new List<FunctionDefinition.ParameterDefinition>
				{
					new FunctionDefinition.ParameterDefinition("startTime", true, false, null),
					new FunctionDefinition.ParameterDefinition("endTime", true, false, null)
				}, delegate(BaseContext context, FunctionArgs args)
				{
					// Both arguments are evaluated in this context and converted to DateTime, and
					// the calendar then measures from the first to the second.
					DateTime fromDate = Selvano.Utils.Functions.ConvertToDateTime(context.EvaluateChildExpression(args.Parameters[0], null));
					DateTime toDate = Selvano.Utils.Functions.ConvertToDateTime(context.EvaluateChildExpression(args.Parameters[1], null));
					return GetBusinessCalendar(context).TimeDiff(fromDate, toDate);
				}, FunctionDefinition.FlagsType.None)
			});
		}

		public BusinessCalendarCalculationContext(BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent)
        {
            return new BusinessCalendarCalculationContext(parent);
        }

		public static Func<object, object> GetCloneConstantFunction()
		{
			// The delegate clones whatever object it receives, which must be a BusinessCalendar or
			// the cast throws InvalidCastException.
			return (object obj) => ((BusinessCalendar)obj).Clone();
		}

		internal static BusinessCalendar GetBusinessCalendar(BaseContext context)
		{
			// The cast is unchecked, so a root of any other type throws InvalidCastException
			// instead of returning null.
			return (BusinessCalendar)context.Root;
		}
	}
}
