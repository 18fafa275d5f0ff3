/*
 * Property bag for a table: its type, root id, optional date range, visible series symbols,
 * captions and column properties. Nothing here reads or checks these values.
 */
using System;
using Selvano.Reporting.Word.BusinessLogic.Model;
using Selvano.Reporting.Word.BusinessLogic.Model.Objects;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public class TableProperties
    {
        public TableType TableType { get; set; }
        public string TableRootId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string VisibleSeriesSymbols { get; set; }
        public string Captions { get; set; }
        public string ColumnProperties { get; set; }
    }
}
