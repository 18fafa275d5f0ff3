/*
 * Grid of string cells, read by index, with row and column counts and column captions.
 */
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public interface ITableData
    {
        int RowCount { get; }

        int ColumnCount { get; }

        IList<string> ColumnCaptions { get; }

        string GetTableCellData(int rowIndex, int columnIndex);
    }
}
