/*
 * Describes a script with its text, language, audit fields, owner ids, input parameter definitions
 * and log entries; the nested classes carry the parameters and the log entries.
 */
using System;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceScript
    {
        /// <summary>
        /// Most fields are nullable, so a partly filled script can leave ids and audit data unset,
        /// while IntFlags, Language and ScriptingVersion always hold a value.
        /// </summary>
        public int? CreatedByUserId;

        public DateTime? CreatedDate;

        public string Description;

        public Guid? GlobalId;

        public string Group;

        public long? Id;

        public ServiceInputParameter[] InputParameters;

        public int IntFlags;

        public ServiceScriptScriptLanguage Language;

        public int? LastModifiedByUserId;

        public DateTime? LastModifiedDate;

        public ServiceLogEntry[] Log;

        public long? ModelId;

        public long? ProjectId;

        public string ScriptText;

        public int ScriptingVersion;

        public string SupportUrl;

        public string Tags;

        public string Title;

        public long? UserId;

        public class ServiceInputParameter
        {
            public string Description;

            public long? Id;

            public int IntFlags;

            public int IntType;

            public string Name;

            public long? ScriptId;
        }

        /// <summary>
        /// Log entry with optional start and end times, result and log text, and a nullable
        /// ScriptId.
        /// </summary>
        public class ServiceLogEntry
        {
            public string AdditionalData;

            public DateTime? EndTime;

            public long? Id;

            public int IntFlags;

            public int IntType;

            public string Log;

            public string Result;

            public long? ScriptId;

            public DateTime? StartTime;

            public int? UserId;
        }
    }
}
