using System;
using System.Globalization;
using System.Linq;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class Period : BaseObject
    {
        /// <summary>
        /// Reserved negative ids that stand for relative periods; GetIdByName returns them without
        /// asking the server.
        /// </summary>
        public const string LatestPeriodIdConst = "-1";
        public const string CurrentPeriodIdConst = "-2";
        public const string PreviousPeriodIdConst = "-5";
        public const string NextPeriodIdConst = "-6";

        public Period(string newObjectId) : base(newObjectId) 
        {
        }

        public string NextPeriodId { get; internal set; }

        public string PreviousPeriodId { get; internal set; }

        public DateTime StartDate { get; internal set; }

        public DateTime EndDate { get; internal set; }

        /// <summary>
        /// Searches the period level for the period with the given name.
        /// </summary>
        /// <param name="elementId">The period level id.</param>
        /// <param name="periodDefinition">The period name.</param>
        /// <param name="dataProvider">Data provider to be used</param>
        /// <returns>Id of the period with the given name, or null if not found.</returns>
        public static string GetIdByName(string elementId, string periodDefinition, ISelvanoDataProviderAdaptor dataProvider)
        {
            string periodId;
            
            // Keyword matching ignores case; "CURRENT" and "CURRENTPERIOD" both map to the current
            // period.
            if ("LATEST".Equals(periodDefinition, StringComparison.OrdinalIgnoreCase))
            {
                periodId = LatestPeriodIdConst;
            }
            else if ("CURRENT".Equals(periodDefinition, StringComparison.OrdinalIgnoreCase) || "CURRENTPERIOD".Equals(periodDefinition, StringComparison.OrdinalIgnoreCase))
            {
                periodId = CurrentPeriodIdConst;
            }
            else if ("PREVIOUS".Equals(periodDefinition, StringComparison.OrdinalIgnoreCase))
            {
                periodId = PreviousPeriodIdConst;
            }
            else if ("NEXT".Equals(periodDefinition, StringComparison.OrdinalIgnoreCase))
            {
                periodId = NextPeriodIdConst;
            }
            else
            {
                var query = string.Format(CultureInfo.InvariantCulture, "[{0}].PeriodLevel.Period", elementId);
                // The name is put inside double quotes without escaping, so a name that itself
                // holds a quote changes the criteria.
                var criteria = string.Format(CultureInfo.InvariantCulture, "\"{0}\" = name", periodDefinition);

                // When several periods share the name, the first id returned is used; when none
                // match, the result is null.
                periodId = dataProvider.GetObjectIdsByQuery(query, criteria, string.Empty, string.Empty).FirstOrDefault();
            }

            return periodId;
        }

        /// <summary>
        /// Searches the provided PeriodLevel for a period with the given date.
        /// </summary>
        /// <param name="elementId">The period level id.</param>
        /// <param name="periodDate">The provided date to match a period by.</param>
        /// <param name="dataProvider">Data provider to be used</param>
        /// <returns>Id of the period in the provided period level with the given date, empty if no date is given, or null if not found.</returns>
        public static string GetIdByDate(string elementId, DateTime? periodDate, ISelvanoDataProviderAdaptor dataProvider)
        {
            // A null date gives an empty string, while a date with no matching period gives null;
            // callers can tell the two apart.
            var periodId = string.Empty;
            if (periodDate.HasValue)
            {
                // The "o" round-trip format gives an ISO 8601 string that does not depend on the
                // culture, for example "2020-01-31T00:00:00.0000000".
                var dateString = periodDate.Value.ToString("o", CultureInfo.InvariantCulture);
                var query = string.Format(CultureInfo.InvariantCulture, "[{0}].PeriodLevel.Period(date=\"{1}\")", elementId, dateString);
                periodId = dataProvider.GetObjectIdsByQuery(query, string.Empty, string.Empty, string.Empty).FirstOrDefault();
            }
            return periodId;
        }
    }

}
