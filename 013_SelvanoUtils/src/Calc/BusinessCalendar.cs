using Newtonsoft.Json;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// A calendar of weekly working hours and exception days (days without working time); it
    /// measures the working time between two moments.
    /// </summary>
    public class BusinessCalendar
    {
        /// <summary>
        /// Working time on one week day (0 = Sunday ... 6 = Saturday), in hours from midnight.
        /// </summary>
        public class WorkingHours
        {
            public int WeekDay;
            public double StartHour;
            public double EndHour;

            public WorkingHours(int weekDay, double startHour, double endHour)
            {
                WeekDay = weekDay;
                StartHour = startHour;
                EndHour = endHour;
            }
        }

        public string Name;
        public List<WorkingHours> WeeklyWorkingHours;
        public List<DateTime> ExceptionDays;

        [JsonConstructor]
        public BusinessCalendar(string name, List<WorkingHours> weeklyWorkingHours, List<DateTime> exceptionDays)
        {
            Name = name;
            WeeklyWorkingHours = weeklyWorkingHours ?? new List<WorkingHours>();
            ExceptionDays = exceptionDays ?? new List<DateTime>();
        }

        public BusinessCalendar(BusinessCalendar other)
            : this(other.Name,
                other.WeeklyWorkingHours.Select(wh => new WorkingHours(wh.WeekDay, wh.StartHour, wh.EndHour)).ToList(),
                new List<DateTime>(other.ExceptionDays))
        {
        }

        public BusinessCalendar Clone() => new BusinessCalendar(this);

        public static BusinessCalendar FromJson(string json) => JsonConvert.DeserializeObject<BusinessCalendar>(json);

        /// <summary>
        /// Working time from start to end: the parts of the working hours of each day that fall
        /// between them, skipping exception days. Negative when end is before start.
        /// </summary>
        public TimeSpan TimeDiff(DateTime start, DateTime end)
        {
            if (end < start)
            {
                return -TimeDiff(end, start);
            }
            var exceptionDays = ExceptionDays.Select(day => day.Date).ToHashSet();
            var result = TimeSpan.Zero;
            for (var day = start.Date; day <= end.Date; day = day.AddDays(1))
            {
                if (exceptionDays.Contains(day))
                {
                    continue;
                }
                foreach (var hours in WeeklyWorkingHours.Where(wh => wh.WeekDay == (int)day.DayOfWeek))
                {
                    var from = day.AddHours(hours.StartHour);
                    var to = day.AddHours(hours.EndHour);
                    if (from < start) from = start;
                    if (to > end) to = end;
                    if (to > from) result += to - from;
                }
            }
            return result;
        }
    }
}
