/*
 * Holds scorecard values as a grid with one row per period and one column per series, after a
 * leading period-name column. SetItem stores value pairs keyed by series and period, and both keys
 * are compared case-insensitively. GetTableCellData reads values back by each series' and period's
 * ObjectId, so a value appears in the table only when it was stored under those ids. Column
 * captions come from the labels given to SetItem and fall back to series names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Reporting.Word.BusinessLogic.Tag;

namespace Selvano.Reporting.Word.BusinessLogic.Model.Objects
{
    public class ValueContainer : ITableData
    {

        /// <summary>
        /// Maps a series key to its Serie; keys ignore case, so "S1" and "s1" share one entry.
        /// </summary>
        private readonly IDictionary<string, Serie> valuesMap;

        private readonly IList<Series> series;

        private readonly IList<Period> periods;

        public ValueContainer(IList<Series> seriesList, IList<Period> periodsList) {
            valuesMap = new Dictionary<string, Serie>(StringComparer.OrdinalIgnoreCase);
            // Both lists are kept as the references passed in, so row and column counts follow
            // later changes to them.
            series = seriesList;
            periods = periodsList;
        }

        public int RowCount { get { return periods.Count; } }

        /// <summary>
        /// For example, two series give three columns, with column 0 holding the period names.
        /// </summary>
        public int ColumnCount { get { return series.Count + 1; } }

        public IList<string> ColumnCaptions { get { return GetCaptions(); } }

        public string GetTableCellData(int rowIndex, int columnIndex)
        {
            // Columns 1 to series.Count map to series index columnIndex - 1. With two series, cell
            // (2, 1) reads series[0] at periods[2]; rowIndex itself is not range-checked here.
            if (columnIndex > 0 && columnIndex <= series.Count)
            {
                return GetItem(series[columnIndex - 1].ObjectId, periods[rowIndex].ObjectId);
            }

            if (columnIndex == 0)
            {
                return periods[rowIndex].Name;
            }
            // Any other column index, whether negative or past the last series, yields an empty
            // string rather than an error.
            return string.Empty;
        }

        public void SetItem(string seriesKey, string periodKey, string label, string value, string prettyvalue)
        {
            // The label is stored only when a series key is first seen; later calls with a
            // different label keep the first one.
            if (!valuesMap.ContainsKey(seriesKey))
            {
                valuesMap[seriesKey] = new Serie
                {
                    Label = label,
                    Values = new Dictionary<string, ValuePair>(StringComparer.OrdinalIgnoreCase)
                };
            }

            var map = valuesMap[seriesKey].Values;

            // An existing pair is updated in place, so writing the same series and period again
            // overwrites the earlier values.
            if(map.ContainsKey(periodKey))
            {
                map[periodKey].Value = value;
                map[periodKey].PrettyValue = prettyvalue;
            }
            else
            {
                map.Add(periodKey, new ValuePair
                {
                    Value = value,
                    PrettyValue = prettyvalue
                });
            }
        }

        public string GetItem(string seriesKey, string periodKey)
        {
            // A missing series or period gives null, unlike the empty string returned for an
            // out-of-range column.
            if (!valuesMap.ContainsKey(seriesKey))
            {
                return null;
            }

            var map = valuesMap[seriesKey].Values;

            if (!map.ContainsKey(periodKey))
            {
                return null;
            }
            
            // The pretty value wins when it is non-empty; otherwise the raw value is returned,
            // which may itself be null.
            if (!string.IsNullOrEmpty(map[periodKey].PrettyValue))
            {
                return map[periodKey].PrettyValue;
            }

            return map[periodKey].Value;
        }

        private IList<string> GetCaptions() {
            // The first caption is the fixed "Period" header for column 0, and the list capacity
            // equals ColumnCount.
            var captionList = new List<string>(series.Count + 1) {"Period"};
            // A series that never got SetItem has no label and falls back to its name.
            captionList.AddRange(series.Select(seriesObject => new
            {
                seriesObject,
                label = valuesMap.ContainsKey(seriesObject.ObjectId) ? valuesMap[seriesObject.ObjectId].Label : null
            }).Select(c => string.IsNullOrEmpty(c.label) ? c.seriesObject.Name : c.label));
            return captionList;
        }

    }
}
