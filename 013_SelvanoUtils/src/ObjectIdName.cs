namespace Selvano.Utils
{
	using System.Runtime.Serialization;

	/// <summary>
	/// Object id and name
	/// </summary>
	[DataContract(Namespace = "http://www.selvano.com/ns/")]
	public class ObjectIdName
	{
		/// <summary>
		/// Item id
		/// </summary>
		[DataMember]
		public long Id { get; private set; }

		/// <summary>
		/// Item name
		/// </summary>
		[DataMember]
		public string Name { get; private set; }

		/// <summary>
		/// Item binary flags
		/// </summary>
		[DataMember]
		public int Flags { get; private set; }

		/// <summary>
		/// ObjectIdName
		/// </summary>
		/// <param name="id">Id</param>
		/// <param name="name">Name</param>
		/// <param name="flags">Flags</param>
		public ObjectIdName(long id, string name, int flags = 0)
		{
			// Deserialization fills the private setters without calling this constructor.
			this.Id = id;
			this.Name = name;
			this.Flags = flags;
		}
	}
}
