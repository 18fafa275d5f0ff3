// Stand-in for the Accord.Math matrix helpers Selvano.Utils calls: concatenation, distinct count, one-hot encoding, DataTable to jagged array.
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Accord.Math
{
    public static class Matrix
    {
        /// <summary>Places the matrices side by side: row i of the result is row i of each matrix in turn.</summary>
        public static T[][] Concatenate<T>(params T[][][] matrices)
        {
            var rows = matrices.Length == 0 ? 0 : matrices[0].Length;
            var result = new T[rows][];
            for (var i = 0; i < rows; i++)
                result[i] = matrices.SelectMany(m => m[i]).ToArray();
            return result;
        }

        /// <summary>A new array with the same elements.</summary>
        public static T[] Copy<T>(this T[] array) => (T[])array.Clone();

        /// <summary>Number of distinct values.</summary>
        public static int DistinctCount<T>(this T[] values) => values.Distinct().Count();

        /// <summary>Each row as an array of doubles, read with the invariant culture.</summary>
        public static double[][] ToJagged(this DataTable table)
        {
            return table.Rows.Cast<DataRow>()
                .Select(row => row.ItemArray.Select(v => v == null || v is System.DBNull ? 0.0 : System.Convert.ToDouble(v, CultureInfo.InvariantCulture)).ToArray())
                .ToArray();
        }
    }

    public static class Jagged
    {
        /// <summary>One row per value, with a 1 in the column of that value and 0 elsewhere; the width is the largest value + 1.</summary>
        public static double[][] OneHot(int[] values)
        {
            var columns = values.Length == 0 ? 0 : values.Max() + 1;
            return values.Select(v =>
            {
                var row = new double[columns];
                row[v] = 1;
                return row;
            }).ToArray();
        }
    }
}
