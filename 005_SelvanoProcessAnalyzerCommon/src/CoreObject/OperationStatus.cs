/*
 * Holds the state of one operation run by the service. This covers who started it, in which
 * session, view and model, when it started and ended, its progress counters and its flag bits.
 * Instances are built from database rows, service objects, metadata rows with request parameters,
 * or rows of the operation log analysis, and WriteRow writes them back as such analysis rows. The
 * row constructor and WriteRow must agree on column order, because the row constructor tells the
 * two layouts apart only by their length. An unfinished operation carries the null date constant
 * as its end time, and IsFinished and Duration test for it.
 */
using Newtonsoft.Json.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils;
using System;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// Represents a single operation performed by the service
    /// </summary>
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class OperationStatus : IFilterableRowDataObject
    {
        #region IFilterableRowDataObject interface

        [DataMember()]
        public bool Visible
        {
            // Operations are always visible; the setter discards any value, so a filter cannot
            // hide a row.
            get => true;
            set
            {
                return;
            }
        }
        /// <summary>
        /// Rows are ordered by operation id.
        /// </summary>
        public object Order => Id;
        #endregion

        [DataMember()]
        public long Id { get; private set; }
        /// <summary>
        /// Session ID that issued the operation
        /// </summary>
        [DataMember()]
        public Guid SessionId { get; private set; }
        [DataMember()]
        public int UserId { get; private set; }
        [DataMember()]
        public string UserName { get; private set; }
        /// <summary>
        /// View (screen) belonging to the operation (0 for not specified)
        /// </summary>
        [DataMember()]
        public long ViewId { get; private set; }
        [DataMember()]
        public long ModelId { get; private set; }
        [DataMember()]
        public string ModelName { get; private set; }
        [DataMember()]
        public DateTime StartTime { get; private set; }
        /// <summary>
        /// Time operation was completed
        /// </summary>
        [DataMember()]
        public DateTime EndTime { get; private set; }
        /// <summary>
        /// Number of operations performed
        /// </summary>
        [DataMember()]
        public long Value { get; private set; }
        /// <summary>
        /// Maximum value for number of operations performed
        /// </summary>
        [DataMember()]
        public long MaximumValue { get; private set; }
        [DataMember()]
        public string Name { get; private set; }
        /// <summary>
        /// Optional description of the ongoing operation instance
        /// </summary>
        [DataMember()]
        public string Message { get; private set; }
        [DataMember()]
        public string AdditionalData { get; private set; }

        #region Flags
        /// <summary>
        /// Flags expressed as a bit field (may be directly stored to a database)
        /// </summary>
        [DataMember()]
        public int IntFlags { get; set; }

        [Flags()]
        public enum FlagsType
        {
            None = 0,
            /// <summary>
            /// Only Canceled is tested in this class and written to analysis rows; the other bits
            /// stay in IntFlags without being interpreted here.
            /// </summary>
            Canceled = 1 << 0,
            OperationCollection = 1 << 1,
            CanceledByNewQuery = 1 << 2
        }

        public FlagsType Flags { get => (FlagsType)IntFlags; private set => IntFlags = (int)value; }
        public bool IsCanceled => (Flags & FlagsType.Canceled) == FlagsType.Canceled;
        #endregion

        /// <summary>
        /// Time in seconds the operation required
        /// </summary>
        [DataMember()]
        public double Duration
        {
            // Returns 0 for an unfinished operation. Otherwise, a start at 10:00:00 and an end at
            // 10:01:30 give 90 seconds.
            get
            {
                if (IsFinished == false)
                {
                    return 0;
                }
                return EndTime.Subtract(StartTime).TotalSeconds;
            }
            // Any value assigned, for example during deserialization, is dropped; Duration is
            // always recomputed from the two times.
            private set { }
        }
        [DataMember()]
        public DateTime LastPollingTime { get; private set; }
        /// <summary>
        /// Whether the operation has been completed.
        /// </summary>
        public bool IsFinished => EndTime != Constants.NULL_DATE_TIME;


        public OperationStatus()
        {
        }

        public OperationStatus(
            long id,
            Guid sessionId,
            int userId,
            string userName,
            long viewId,
            long modelId,
            string modelName,
            DateTime startTime,
            DateTime endTime,
            int flags,
            long value,
            long maximumValue,
            string name,
            string message,
            string additionalData,
            DateTime lastPollingTime)
        {
            Id = id;
            SessionId = sessionId;
            UserId = userId;
            UserName = userName;
            ViewId = viewId;
            ModelId = modelId;
            ModelName = modelName;
            StartTime = startTime;
            EndTime = endTime;
            Flags = (FlagsType)flags;
            Value = value;
            MaximumValue = maximumValue;
            Name = name;
            Message = message;
            AdditionalData = additionalData;
            LastPollingTime = lastPollingTime;
        }

        /// <summary>
        /// From a row of the operation log analysis as <see cref="WriteRow"/> writes it: with end time and duration, or in the
        /// open-only layout (16 values) with the seconds since start instead.
        /// </summary>
        public OperationStatus(object[] row)
        {
            // WriteRow writes 16 values in the open-only layout and 17 otherwise; any length other
            // than 16 is read as the 17-value layout.
            var openOnly = row.Length == 16;
            // Offset for every column after the time columns. In the full layout, end time at
            // index 9 and duration at 10 push LastPollingTime to index 11. In the open-only layout
            // it sits at 10, after the seconds-since-start column at 9, which is skipped.
            var o = openOnly ? 0 : 1;
            // Null cells become the null date constant; other values are converted with the
            // invariant culture.
            DateTime DateOrNull(object value) => value == null ? Constants.NULL_DATE_TIME : Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
            Id = Convert.ToInt64(row[0]);
            Name = row[1]?.ToString();
            SessionId = Guid.Parse(row[2].ToString());
            UserId = Convert.ToInt32(row[3]);
            UserName = row[4]?.ToString();
            ViewId = Convert.ToInt64(row[5]);
            ModelId = Convert.ToInt64(row[6]);
            ModelName = row[7]?.ToString();
            StartTime = DateOrNull(row[8]);
            // An open-only row has no end time, so the operation counts as unfinished and its
            // Duration is 0.
            EndTime = openOnly ? Constants.NULL_DATE_TIME : DateOrNull(row[9]);
            LastPollingTime = DateOrNull(row[10 + o]);
            // Only the Canceled bit is restored, from a 1; the row carries no other flag bits.
            if (Convert.ToInt32(row[11 + o]) == 1)
                Flags |= FlagsType.Canceled;
            Value = Convert.ToInt64(row[12 + o]);
            MaximumValue = Convert.ToInt64(row[13 + o]);
            Message = row[14 + o]?.ToString();
            AdditionalData = row[15 + o]?.ToString();
        }

        /// <summary>
        /// An operation as the metadata database's operations table holds it, with the request it
        /// belongs to and its parameters.
        /// </summary>
        public OperationStatus(long id, Guid sessionId, string requestId, int userId, string userName, long viewId, long modelId, string modelName,
            DateTime startTime, DateTime endTime, int flags, string name, string message, string additionalData, DateTime lastPollingTime, JObject parameters)
            : this(id, sessionId, userId, userName, viewId, modelId, modelName, startTime, endTime, flags, 0, 0, name, message, additionalData, lastPollingTime)
        {
            // Value and MaximumValue are passed as 0 to the chained constructor; this one adds
            // only the request id and the parameters.
            RequestId = requestId;
            Parameters = parameters;
        }

        [DataMember()]
        public string RequestId { get; private set; }

        /// <summary>
        /// Not a data member, so the parameters stay out of the serialized contract.
        /// </summary>
        public JObject Parameters { get; private set; }

        /// <summary>
        /// Reads the columns in the exact order of the main constructor's parameters and returns
        /// null when no row is left. Start time and flags have no default. Missing ids and counters
        /// become 0, missing texts become empty, and missing end or polling times become the null
        /// date constant.
        /// </summary>
        public static OperationStatus CreateFromDatabase(SqlDataStackReader reader)
        {
            return reader.Read() ?
                new OperationStatus(
                    reader.GetInt64Def(0),
                    reader.GetGuidDef(Guid.Empty),
                    reader.GetInt32Def(0),
                    reader.GetStringDef(""),
                    reader.GetInt64Def(0),
                    reader.GetInt64Def(0),
                    reader.GetStringDef(""),
                    reader.GetDateTime(),
                    reader.GetDateTime(Constants.NULL_DATE_TIME),
                    reader.GetInt32(),
                    reader.GetInt64Def(0),
                    reader.GetInt64Def(0),
                    reader.GetStringDef(""),
                    reader.GetStringDef(""),
                    reader.GetStringDef(""),
                    reader.GetDateTime(Constants.NULL_DATE_TIME)
                ) : null;
        }

        public static OperationStatus CreateFromServiceObject(Service.Client.ServiceReference.OperationStatus status)
        {
            // Missing view or model ids become 0, and a missing end time becomes the null date
            // constant, so the operation counts as unfinished.
            return new OperationStatus(status.Id, status.SessionId, status.UserId, status.UserName, status.ViewId ?? 0, status.ModelId ?? 0, status.ModelName, status.StartTime, status.EndTime ?? Constants.NULL_DATE_TIME, status.IntFlags, status.Value, status.MaximumValue, status.Name, status.Message, status.AdditionalData, status.LastPollingTime);
        }



        /// <summary>
        /// Writes this operation as one row of the operation log analysis; the settings must be
        /// operation log settings, or the cast throws.
        /// </summary>
        public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
        {
            var s = (OperationLogAnalysisSettings)analysis.Settings;
            // Open-only rows replace end time and duration with the seconds since start, measured
            // against the local clock when the row is written: an operation started 5 minutes
            // earlier gets 300. A missing polling time is written as null and the canceled column
            // as 1 or 0.
            if (s.ShowOpenOnly)
            {
                contents.AddRow(
                    this.Id,
                    this.Name,
                    this.SessionId.ToString(),
                    this.UserId,
                    this.UserName,
                    this.ViewId,
                    this.ModelId,
                    this.ModelName,
                    this.StartTime,
                    DateTime.Now.Subtract(StartTime).TotalSeconds,
                    LastPollingTime == Constants.NULL_DATE_TIME ? null : (object)LastPollingTime,
                    IsCanceled ? 1 : 0,
                    this.Value,
                    this.MaximumValue,
                    this.Message,
                    this.AdditionalData
                    );
            }
            else
            {
                // The full layout writes null for a missing end or polling time, and Duration
                // gives 0 for an unfinished operation.
                contents.AddRow(
                    this.Id,
                    this.Name,
                    this.SessionId.ToString(),
                    this.UserId,
                    this.UserName,
                    this.ViewId,
                    this.ModelId,
                    this.ModelName,
                    this.StartTime,
                    this.EndTime == Constants.NULL_DATE_TIME ? null : (object)this.EndTime,
                    this.Duration,
                    LastPollingTime == Constants.NULL_DATE_TIME ? null : (object)LastPollingTime,
                    (this.Flags & FlagsType.Canceled) == FlagsType.Canceled ? 1 : 0,
                    this.Value,
                    this.MaximumValue,
                    this.Message,
                    this.AdditionalData
                    );
            }
        }
    }
}
