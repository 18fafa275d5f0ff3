using System.Runtime.Serialization;

namespace Selvano.Utils
{
	/// <summary>
	/// Cache status class
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class CacheStatus
	{
		/// <summary>
		/// System.ServiceModel.InstanceContextMode.Single: AuthData storage item count
		/// System.ServiceModel.InstanceContextMode.PerSession: Websession storage item count
		/// </summary>
		[DataMember]
		public int ItemCount;

		/// <summary>
		/// System.ServiceModel.InstanceContextMode.Single: Model event log storage item count
		/// System.ServiceModel.InstanceContextMode.PerSession: 0
		/// </summary>
		[DataMember]
		public int ModelEventLogCount;

		/// <summary>
		/// Create instance of <see cref="CacheStatus"/>
		/// </summary>
		/// <param name="itemCount"></param>
		/// <param name="modelEventLogCount"></param>
		public CacheStatus(int itemCount, int modelEventLogCount)
		{
			// Deserialization sets these fields without running this constructor, so neither value
			// is checked here. What each count means depends on the service's instance mode.
			this.ItemCount = itemCount;
			this.ModelEventLogCount = modelEventLogCount;
		}
	}
}
