namespace Selvano.Utils
{
    /// <summary>
    /// Time periods used to group durations and trends: durations are counted in seconds.
    /// </summary>
    public static class TimeGroup
    {
        public enum GroupByType
        {
            Second,
            Minute,
            Hour,
            Day,
            Week,
            Month,
            Quarter,
            Year,
        }

        public enum TrendPeriodLevel
        {
            Day,
            Week,
            Month,
            Quarter,
            Year,
            Monthly = Month,
        }

        public enum TrendTimeStampType
        {
            Start,
            End,
            StartEventTimeStamp,
            EndEventTimeStamp,
            EventTypeHappenedTimeStamp,
            CaseAttribute,
            Activity,
            DefaultTimeStampAttribute,
            FirstEvent,
            Custom,
            AttributeValue,
        }

        /// <summary>
        /// Number of items in each group of a grouped result.
        /// </summary>
        public class GroupCounts
        {
        }

        private const int SecondsInDay = 24 * 3600;

        /// <summary>
        /// Length of the group in seconds (a month is 30 days, a quarter 91, a year 365).
        /// </summary>
        public static int GetGranularity(GroupByType groupBy) => groupBy switch
        {
            GroupByType.Second => 1,
            GroupByType.Minute => 60,
            GroupByType.Hour => 3600,
            GroupByType.Day => SecondsInDay,
            GroupByType.Week => 7 * SecondsInDay,
            GroupByType.Month => 30 * SecondsInDay,
            GroupByType.Quarter => 91 * SecondsInDay,
            _ => 365 * SecondsInDay,
        };

        /// <summary>
        /// The longest group that is not longer than the given number of seconds.
        /// </summary>
        public static GroupByType GetGroupByType(int granularity) =>
            Enum.GetValues<GroupByType>().LastOrDefault(type => GetGranularity(type) <= granularity);

        /// <summary>
        /// Number of whole periods of the given level from start to date (negative before start).
        /// </summary>
        public static long DateDiff(TrendPeriodLevel level, DateTime start, DateTime date) => level switch
        {
            TrendPeriodLevel.Day => (long)Math.Floor((date.Date - start.Date).TotalDays),
            TrendPeriodLevel.Week => (long)Math.Floor((date.Date - start.Date).TotalDays / 7),
            TrendPeriodLevel.Month => (date.Year - start.Year) * 12 + date.Month - start.Month,
            TrendPeriodLevel.Quarter => (date.Year - start.Year) * 4 + (date.Month - 1) / 3 - (start.Month - 1) / 3,
            _ => date.Year - start.Year,
        };

        /// <summary>
        /// Start times and names of trend periods.
        /// </summary>
        public static class StartEndTimes
        {
            /// <summary>
            /// Start of the period periodIndex periods after the one holding start.
            /// </summary>
            public static DateTime GetPeriodStart(DateTime start, TrendPeriodLevel level, int periodIndex) => level switch
            {
                TrendPeriodLevel.Day => start.Date.AddDays(periodIndex),
                TrendPeriodLevel.Week => start.Date.AddDays(7 * periodIndex),
                TrendPeriodLevel.Month => new DateTime(start.Year, start.Month, 1).AddMonths(periodIndex),
                TrendPeriodLevel.Quarter => new DateTime(start.Year, (start.Month - 1) / 3 * 3 + 1, 1).AddMonths(3 * periodIndex),
                _ => new DateTime(start.Year, 1, 1).AddYears(periodIndex),
            };

            /// <summary>
            /// Name of the period periodIndex periods after the one holding start, such as 2024-05-31, 2024-05, 2024 Q2 or 2024.
            /// </summary>
            public static string GetPeriodName(DateTime start, TrendPeriodLevel level, int periodIndex)
            {
                var periodStart = GetPeriodStart(start, level, periodIndex);
                return level switch
                {
                    TrendPeriodLevel.Day or TrendPeriodLevel.Week => periodStart.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    TrendPeriodLevel.Month => periodStart.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture),
                    TrendPeriodLevel.Quarter => $"{periodStart.Year} Q{(periodStart.Month - 1) / 3 + 1}",
                    _ => periodStart.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                };
            }
        }
    }
}
