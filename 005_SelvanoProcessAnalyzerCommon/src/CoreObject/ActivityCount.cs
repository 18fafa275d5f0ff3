/*
 * Pairs an event type id with a count and recovers that id from count column names.
 */
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	[DataContract(Namespace = "http://www.vendor.example/ns/")]
	public class ActivityCount
	{
		[DataMember]
		public long ActivityId { get; private set; }
		
		[DataMember]
		public int Count { get; private set; }

		public ActivityCount(long activityId, int count)
		{
			ActivityId = activityId;
			Count = count;
		}

		/// <summary>
		/// The event type id of an activity count column (CAS_ACTIVITY_COUNT_id, VAR_ACTIVITY_COUNT_id).
		/// </summary>
		public static bool TryGetActivityIdFromFieldName(string fieldName, out long activityId)
		{
			activityId = 0;
			var index = fieldName.IndexOf("_ACTIVITY_COUNT_", System.StringComparison.Ordinal);
			// Everything after the marker must parse as an integer: "CAS_ACTIVITY_COUNT_42" yields
			// 42, while a missing marker or other trailing text yields false with activityId 0.
			return index >= 0 && long.TryParse(fieldName.Substring(index + "_ACTIVITY_COUNT_".Length), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out activityId);
		}
	}
}
