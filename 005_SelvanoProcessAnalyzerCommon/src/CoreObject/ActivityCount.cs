using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
	/// <summary>
	/// Number attached to one activity id; both values are fixed at construction.
	/// </summary>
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
	}
}
