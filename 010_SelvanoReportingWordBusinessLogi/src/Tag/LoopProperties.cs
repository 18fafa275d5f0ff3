/*
 * Property bag for a loop: its type, root or measure id, query, variable name, optional date
 * range, optional period offsets and sort key. Nothing here reads or checks these values.
 */
using System;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public class LoopProperties
    {
        public LoopType LoopType { get; set; }
        public string RootId { get; set; }
        public string MeasureId { get; set; }
        public string Query { get; set; }
        public string VariableName { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? StartPeriodOffset { get; set; }
        public int? EndPeriodOffset { get; set; }
        public string SortBy { get; set; }
    }
}
