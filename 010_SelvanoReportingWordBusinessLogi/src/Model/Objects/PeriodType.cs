namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public enum PeriodType
    {
        /// <summary>
        /// Values step by 100 from year down to day, so shorter periods get larger numbers; Custom
        /// and Milestone come after Day.
        /// </summary>
        Year = 100,

        Halfyear = 200,

        Third = 300,

        Quarter = 400,

        Month = 500,

        Week = 600,

        Day = 700,

        Custom = 800,

        Milestone = 900,

        /// <summary>
        /// Level type of a period level whose periods are hidden: a period loop then takes all its periods.
        /// </summary>
        HiddenPeriods = 1000

    }
}
