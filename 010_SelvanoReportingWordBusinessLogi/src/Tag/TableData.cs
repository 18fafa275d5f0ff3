/*
 * Presents a list of row objects as ITableData. The rows are held by reference, and each cell is
 * produced on demand by calling the extraction delegate with the row object and the column index,
 * after both indexes pass a range check.
 */
using System;
using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    public class TableData<T> : ITableData
    {
        #region Implementation of ITableData
        public int RowCount
        {
            get
            {
                // Counted from the list held by reference, so rows added to that list after
                // construction are included.
                return tableRows.Count;
            }
        }

        public int ColumnCount
        {
            get; private set;
        }

        public IList<string> ColumnCaptions
        {
            get; private set;
        }

        #endregion

        private readonly IList<T> tableRows;
        private readonly Func<T, int, string> valueExtractFunction;

        public TableData( IList<T> rows, int columnCount, Func<T, int, string> valueExtractFromObject, IList<string> headers )
        {
            tableRows = rows;
            // The column count is taken as given and is not compared with the number of headers.
            ColumnCount = columnCount;
            valueExtractFunction = valueExtractFromObject;
            ColumnCaptions = headers;
        }

        public string GetTableCellData( int rowIndex, int columnIndex )
        {
            return GetValueAt ( rowIndex, columnIndex );
        }

        private string GetValueAt( int rowIndex, int columnIndex )
        {
            // Valid indexes are 0 to RowCount-1 and 0 to ColumnCount-1; with 3 rows, rowIndex 3
            // throws.
            if ( rowIndex < 0 || rowIndex >= RowCount )
                throw new ArgumentOutOfRangeException ( "rowIndex" );

            if ( columnIndex < 0 || columnIndex >= ColumnCount )
                throw new ArgumentOutOfRangeException ( "columnIndex" );

            var rowItem = tableRows[ rowIndex ];

            return valueExtractFunction( rowItem, columnIndex );
        }
    }
}
