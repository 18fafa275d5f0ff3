/*
 * Wraps a TimeSpan root so that calculations can read its totals as named properties.
 * RegisterToFunctionLibrary registers each property against this context type. Each accessor reads
 * the root through ToTimeSpan. Create and the constructor just build the context from a parent.
 */
using System;

namespace Selvano.Utils.Calc.Context
{
	public class TimeSpanCalculationContext : BaseContext
	{
		public static void RegisterToFunctionLibrary()
		{
			// Weeks, months, quarters and years divide TotalDays by 7, 30.4375, 91.3125 and 365.25
			// (365.25 split into 12 and 4 parts) and truncate toward zero to an int. For example,
			// 100 days gives 14 weeks, 3 months, 1 quarter and 0 years.
			FunctionLibrary.Instance.RegisterProperties(new BuiltInProperty[] { new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalMilliseconds", context => ToTimeSpan(context).TotalMilliseconds, null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalSeconds", context => ToTimeSpan(context).TotalSeconds, null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalMinutes", context => ToTimeSpan(context).TotalMinutes, null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalHours", context => ToTimeSpan(context).TotalHours, null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalDays", context => ToTimeSpan(context).TotalDays, null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalWeeks", context => (int)(ToTimeSpan(context).TotalDays / 7), null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalMonths", context => (int)(ToTimeSpan(context).TotalDays / 30.4375), null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalQuarters", context => (int)(ToTimeSpan(context).TotalDays / 91.3125), null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "TotalYears", context => (int)(ToTimeSpan(context).TotalDays / 365.25), null),
				new BuiltInProperty(typeof(TimeSpanCalculationContext), "Ticks", context => ToTimeSpan(context).Ticks, null) });
		}

		public TimeSpanCalculationContext(BaseContext parent) : base(parent)
		{
		}

		public static BaseContext Create(BaseContext parent)
		{
			return new TimeSpanCalculationContext(parent);
		}

		internal static TimeSpan ToTimeSpan(BaseContext context)
		{
			// Unboxing throws InvalidCastException for a non-TimeSpan root, and
			// NullReferenceException for a null root.
			return (TimeSpan)context.Root;
		}
	}
}
