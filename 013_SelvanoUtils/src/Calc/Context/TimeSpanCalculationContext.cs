/*
 * Exposes the parts of a TimeSpan root to calculations as properties registered on the shared
 * FunctionLibrary. Milliseconds through days come straight from the TimeSpan as doubles, and Ticks
 * as a long. Weeks, months, quarters and years divide total days by a fixed length and truncate to
 * long.
 */
using System;

namespace Selvano.Utils.Calc.Context
{
    public class TimeSpanCalculationContext : BaseContext
    {
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterProperties<TimeSpanCalculationContext>(new[]
            {
                Property("TotalMilliseconds", context =>TimeSpan(context).TotalMilliseconds ),
                Property("TotalSeconds", context => TimeSpan(context).TotalSeconds ),
                Property("TotalMinutes", context => TimeSpan(context).TotalMinutes ),
                Property("TotalHours", context => TimeSpan(context).TotalHours ),
                Property("TotalDays", context => TimeSpan(context).TotalDays ),
                Property("TotalWeeks", context => (long)(TimeSpan(context).TotalDays / 7.0) ),
                Property("TotalMonths", context => (long)(TimeSpan(context).TotalDays / 30.4375) ),
                Property("TotalQuarters", context => (long)(TimeSpan(context).TotalDays / 91.3125) ),
                Property("TotalYears", context => (long)(TimeSpan(context).TotalDays / 365.25) ),
                Property("Ticks", context => TimeSpan(context).Ticks ),
            });
        }

        public TimeSpanCalculationContext(BaseContext parent) : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent)
        {
            return new TimeSpanCalculationContext(parent);
        }

        internal static System.TimeSpan TimeSpan(BaseContext context)
        {
            // This unboxes Root, so a null root or one of another type throws.
            return (System.TimeSpan)context.Root;
        }
    }
}
