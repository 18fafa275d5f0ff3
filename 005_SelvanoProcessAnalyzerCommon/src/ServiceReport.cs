/*
 * Describes a report: creation and modification records, its model, an optional view, an open
 * count, a publish mode and string settings.
 */
using Selvano.Utils;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceReport
    {
        public int CreatedByUserId;
        public DateTime CreatedDate;
        public string Description;
        public int Flags;
        public long Id;
        public int LastModifiedByUserId;
        public DateTime LastModifiedDate;
        public long ModelId;
        public long NOpens;
        public string Name;
        public PublishMode PublishMode;
        public Dictionary<string, string> Settings;
        public string SheetName;
        /// <summary>
        /// Nullable, so a report can exist without a view id.
        /// </summary>
        public long? ViewId;
    }
}
