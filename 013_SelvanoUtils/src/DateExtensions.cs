/*
 * Moves a DateTime to a whole multiple of the span's ticks using integer division, toward earlier,
 * later or the nearest multiple. A zero span throws DivideByZeroException.
 */
namespace Selvano.Utils
{
    using System;

    public static class DateExtensions
    {
        public static DateTime Round(this DateTime date, TimeSpan span)
        {
            return new DateTime((date.Ticks + (span.Ticks / 2) + 1) / span.Ticks * span.Ticks);
        }

        public static DateTime Floor(this DateTime date, TimeSpan span)
        {
            return new DateTime(date.Ticks / span.Ticks * span.Ticks);
        }

        public static DateTime Ceil(this DateTime date, TimeSpan span)
        {
            // Adding span minus one tick first lifts any remainder to the next multiple: with a
            // span of 10, 11 ticks gives 20, while 10 stays 10.
            return new DateTime((date.Ticks + span.Ticks - 1) / span.Ticks * span.Ticks);
        }
    }
}
