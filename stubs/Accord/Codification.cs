// Stand-in for Accord.Statistics.Filters.Codification: turns the values of each table column into integer codes.
using System.Collections.Generic;
using System.Data;

namespace Accord.Statistics.Filters
{
    public class Codification
    {
        private readonly List<Dictionary<object, int>> _codes = new List<Dictionary<object, int>>();

        /// <summary>Learns the codes: in each column, the distinct values numbered 0, 1, ... in the order they first appear.</summary>
        public Codification(DataTable data)
        {
            foreach (DataColumn column in data.Columns)
            {
                var codes = new Dictionary<object, int>();
                foreach (DataRow row in data.Rows)
                {
                    var value = row[column];
                    if (!codes.ContainsKey(value)) codes[value] = codes.Count;
                }
                _codes.Add(codes);
            }
        }

        /// <summary>A new table of the same shape holding each value's code.</summary>
        public DataTable Apply(DataTable data)
        {
            var result = new DataTable();
            foreach (DataColumn column in data.Columns) result.Columns.Add(column.ColumnName, typeof(int));
            foreach (DataRow row in data.Rows)
            {
                var codes = new object[data.Columns.Count];
                for (var i = 0; i < codes.Length; i++) codes[i] = _codes[i][row[i]];
                result.Rows.Add(codes);
            }
            return result;
        }
    }
}
