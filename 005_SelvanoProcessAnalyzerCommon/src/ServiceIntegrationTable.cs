/*
 * Records an integration table's metadata: its creator, last modifier and last importer with their
 * dates, plus configuration text, log, description and size counts.
 */
using Selvano.Utils;
using System;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceIntegrationTable
    {
        public long? Columns;
        public string ConfigurationJson;
        public int CreatedByUserId;
        public DateTime CreatedDate;
        public string Description;
        public int Flags;
        public long Id;
        public long? Imports;
        /// <summary>
        /// A plain int, so it defaults to zero when unset, while LastImportDate below can be null.
        /// </summary>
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
