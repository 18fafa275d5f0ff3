/*
 * A disposable data frame that describes its columns through role mappings, types, primary and
 * foreign keys and labels. It can collect its rows into a SimpleDataTable, optionally given string
 * parameters.
 */
using System;
using System.Collections.Generic;

namespace Selvano.Utils
{
	public interface IDataFrame : IDisposable
	{

		public Dictionary<ColumnRole, string> ColumnRoleMappings { get; set; }
		public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> ColumnTypes { get; }
		public ICollection<string> PrimaryKey { get; set; }
		public IList<DataTableConfiguration.ForeignKey> ForeignKeys { get; set; }
		public IList<string> ColumnLabels { get; }

		public SimpleDataTable Collect(IDictionary<string, string> parameters = null);

	}
}
