/*
 * Describes a data table in a project: audit users and dates, configuration JSON, flags, log text
 * and optional counts.
 */
using System;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceDataTable
    {
        /// <summary>
        /// Columns, Imports and Rows are nullable, so null stays distinct from a count of zero.
        /// </summary>
        public long? Columns;

        public string ConfigurationJson;

        public int CreatedByUserId;

        public DateTime CreatedDate;

        public string Description;

        public int Flags;

        public long Id;

        public long? Imports;

        public int LastImportByUserId;

        public DateTime? LastImportDate;

        public int LastModifiedByUserId;

        public DateTime LastModifiedDate;

        public string Log;

        public string Name;

        public long ProjectId;

        public long? Rows;
    }
}
