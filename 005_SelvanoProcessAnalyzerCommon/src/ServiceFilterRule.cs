/*
 * Describes a filter rule that can form a tree through its Children array and nullable ParentId,
 * and carries payload entries inherited from ServicePayloadObject.
 */
using Selvano.Utils;
using System;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceFilterRule : ServicePayloadObject
    {
        /// <summary>
        /// No initializer, so this stays null unless a caller assigns it.
        /// </summary>
        public ServiceFilterRule[] Children;
        public int CreatedByUserId;
        public DateTime CreatedDate;
        public long? Id;
        public long? InheritedFromId;
        public long? InheritedFromViewId;
        public int IntFlags;
        public int IntType;
        public ModelViewId ModelViewId;
        public int? Order;
        public long? ParentId;
        public Dictionary<string, string> Settings;
        public int? SourceAnalysisType;
        public int Version;
    }
}
